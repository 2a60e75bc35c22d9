// Where the selector's header sits on screen, so its drop-down opens below it.
export function getBoundingClientRect(element) {
    const rect = element.getBoundingClientRect();
    return { top: rect.top, left: rect.left, bottom: rect.bottom, width: rect.width };
}
