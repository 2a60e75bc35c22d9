// Drag the profile cards of a list to reorder them; the move is handed to OnMoveProfile.
const handlers = new WeakMap();

export function initDragDrop(list, dotNetRef) {
    let from = -1;
    const card = e => e.target.closest('.audio-profile-card');
    const on = {
        mousedown: e => { const c = card(e); if (c) c.draggable = !!e.target.closest('.audio-profile-card__drag-handle'); },
        dragstart: e => { const c = card(e); from = c ? +c.dataset.index : -1; e.dataTransfer.effectAllowed = 'move'; },
        dragover: e => { if (from >= 0 && card(e)) e.preventDefault(); },
        drop: e => {
            const c = card(e);
            e.preventDefault();
            if (c && from >= 0 && +c.dataset.index !== from)
                dotNetRef.invokeMethodAsync('OnMoveProfile', from, +c.dataset.index);
            from = -1;
        },
        dragend: () => { from = -1; }
    };
    for (const [name, handler] of Object.entries(on))
        list.addEventListener(name, handler);
    handlers.set(list, on);
}

export function destroyDragDrop(list) {
    const on = handlers.get(list);
    if (!on)
        return;
    for (const [name, handler] of Object.entries(on))
        list.removeEventListener(name, handler);
    handlers.delete(list);
}
