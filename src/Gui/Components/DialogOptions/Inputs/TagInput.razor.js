// Tag entry: Enter or comma adds the typed tag, Backspace on an empty field or a chip's × removes
// one, and matching suggestions are offered while typing. Each change goes to OnTagsChanged.
export function initTagInput(wrapper, input, dotNetRef, options) {
    let tags = [...(options.initialTags || [])];
    const suggestions = (options.suggestions || []).map(s => typeof s === 'string' ? s : (s.value ?? String(s)));
    const dropdown = wrapper.querySelector('.suggestions-dropdown');
    const inputWrapper = input.parentElement;

    const changed = () => { render(); dotNetRef.invokeMethodAsync('OnTagsChanged', tags); };
    const add = text => {
        const tag = text.trim();
        input.value = '';
        hideSuggestions();
        if (tag && !tags.some(t => t.toLowerCase() === tag.toLowerCase())) {
            tags.push(tag);
            changed();
        }
    };
    const remove = index => { tags.splice(index, 1); changed(); };

    function render() {
        wrapper.querySelectorAll('.chip').forEach(c => c.remove());
        tags.forEach((tag, index) => {
            const chip = document.createElement('span');
            chip.className = 'chip';
            chip.textContent = tag;
            const x = document.createElement('button');
            x.type = 'button';
            x.className = 'chip-remove';
            x.textContent = '×';
            x.addEventListener('click', () => remove(index));
            chip.appendChild(x);
            wrapper.insertBefore(chip, inputWrapper);
        });
    }

    function hideSuggestions() { dropdown.style.display = 'none'; dropdown.innerHTML = ''; }

    function showSuggestions() {
        const text = input.value.trim().toLowerCase();
        const matches = text ? suggestions.filter(s => s.toLowerCase().startsWith(text) && !tags.includes(s)).slice(0, 8) : [];
        dropdown.innerHTML = '';
        for (const match of matches) {
            const item = document.createElement('li');
            item.textContent = match;
            item.addEventListener('mousedown', e => { e.preventDefault(); add(match); });
            dropdown.appendChild(item);
        }
        dropdown.style.display = matches.length ? 'block' : 'none';
    }

    const onKeyDown = e => {
        if (e.key === 'Enter' || e.key === ',') {
            e.preventDefault();
            add(input.value);
        } else if (e.key === 'Backspace' && !input.value && tags.length) {
            remove(tags.length - 1);
        }
    };
    const onBlur = () => { if (input.value.trim()) add(input.value); else hideSuggestions(); };
    input.addEventListener('keydown', onKeyDown);
    input.addEventListener('input', showSuggestions);
    input.addEventListener('blur', onBlur);
    render();

    return {
        destroy() {
            input.removeEventListener('keydown', onKeyDown);
            input.removeEventListener('input', showSuggestions);
            input.removeEventListener('blur', onBlur);
        }
    };
}
