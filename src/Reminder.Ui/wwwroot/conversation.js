// Scroll handling of the conversation pane (Home): follow the newest item, keep the position while an
// older page is prepended, jump to the latest on request.
const bound = new WeakMap();

export function bind(element, live) {
    unbind(element);
    const state = { atBottom: true, fromBottom: 0 };
    state.stick = () => { if (live && state.atBottom) element.scrollTop = element.scrollHeight; };
    state.scroll = () => {
        state.atBottom = element.scrollHeight - element.scrollTop - element.clientHeight < 40;
        if (live && element.scrollTop < 20) element.querySelector('.load-older:not([disabled])')?.click();
    };
    state.observer = new MutationObserver(state.stick);
    state.observer.observe(element, { childList: true, subtree: true, characterData: true });
    element.addEventListener('scroll', state.scroll);
    element.addEventListener('load', state.stick, true);
    bound.set(element, state);
    latest(element);
}

export function unbind(element) {
    const state = element && bound.get(element);
    if (!state) return;
    state.observer.disconnect();
    element.removeEventListener('scroll', state.scroll);
    element.removeEventListener('load', state.stick, true);
    bound.delete(element);
}

export function beforePrepend(element) {
    const state = bound.get(element);
    if (state) state.fromBottom = element.scrollHeight - element.scrollTop;
}

export function afterPrepend(element) {
    const state = bound.get(element);
    if (state) element.scrollTop = element.scrollHeight - state.fromBottom;
}

export function latest(element) {
    const state = bound.get(element);
    if (state) state.atBottom = true;
    element.scrollTop = element.scrollHeight;
}
