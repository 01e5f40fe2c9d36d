// Layout facts the desktop shell reads from the task center page (CenterWindow.PageSnapshot, DesktopSmoke).
window.reminderShell = {
    layout() {
        const root = document.querySelector('.task-center');
        const page = document.documentElement;
        return {
            renderer: root?.dataset.renderer ?? '',
            version: root?.dataset.version ?? '',
            desktop: root?.classList.contains('desktop-layout') ?? false,
            mobile: root?.classList.contains('mobile-layout') ?? false,
            width: page.clientWidth,
            height: page.clientHeight,
            horizontal_overflow: page.scrollWidth > page.clientWidth || (root != null && root.scrollWidth > root.clientWidth),
            tasks: document.querySelectorAll('.task-row').length,
            selected_title: document.querySelector('.conversation-heading h2')?.textContent ?? ''
        };
    }
};
