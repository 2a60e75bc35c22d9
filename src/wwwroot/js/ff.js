// Helpers the components call through JS interop.
window.ff = {
    // Escape closes the newest dialog: the handler calls back into the DialogService.
    modalServiceHandleEscape(dotNetRef) {
        document.addEventListener('keydown', e => {
            if (e.key === 'Escape')
                dotNetRef.invokeMethodAsync('OnEscapePressed');
        });
    }
};
