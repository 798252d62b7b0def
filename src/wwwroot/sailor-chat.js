// Browser helpers that the embedded chat's components call through JS interop. Charts need the
// host page to load ApexCharts first.
(() => {
    const charts = new Map();

    window.sailorCharts = {
        render(id, optionsJson) {
            window.sailorCharts.destroy(id);
            const element = document.getElementById(id);
            if (!element) return;
            const chart = new ApexCharts(element, JSON.parse(optionsJson));
            charts.set(id, chart);
            return chart.render();
        },
        destroy(id) {
            charts.get(id)?.destroy();
            charts.delete(id);
        },
    };

    window.sailorEnterToSend = {
        // Enter sends; Shift+Enter keeps the newline.
        wire(textareaId, dotNetRef) {
            document.getElementById(textareaId)?.addEventListener('keydown', event => {
                if (event.key === 'Enter' && !event.shiftKey && !event.isComposing) {
                    event.preventDefault();
                    dotNetRef.invokeMethodAsync('SendFromKeyboardAsync');
                }
            });
        },
    };

    const fullScreenStyle = document.createElement('style');
    fullScreenStyle.textContent = '.md-table-fullscreen { position: fixed; inset: 0; z-index: 1000; background: #fff; overflow: auto; padding: 1rem; }';
    document.head.appendChild(fullScreenStyle);

    window.sailorMarkdown = {
        // Each expand button toggles its table frame full screen; a decorated button is skipped.
        decorate(root) {
            root?.querySelectorAll('.md-table-expand').forEach(button => {
                if (button.dataset.sailorWired) return;
                button.dataset.sailorWired = 'true';
                button.addEventListener('click', () => button.closest('.md-table-frame')?.classList.toggle('md-table-fullscreen'));
            });
        },
    };

    window.toolLoopChat = {
        // Keeps the timeline pinned to the bottom while the reader is there; otherwise tells .NET
        // that new content waits below.
        observeTimeline(element, dotNetRef, thresholdPx) {
            let below = false;
            let pinned = true;
            const report = value => {
                if (value === below) return;
                below = value;
                dotNetRef.invokeMethodAsync('OnNewContentBelowChanged', value);
            };
            const onScroll = () => {
                pinned = element.scrollHeight - element.scrollTop - element.clientHeight <= thresholdPx;
                if (pinned) report(false);
            };
            const observer = new MutationObserver(() => {
                if (pinned) element.scrollTop = element.scrollHeight;
                else report(true);
            });
            element.addEventListener('scroll', onScroll);
            observer.observe(element, { childList: true, subtree: true, characterData: true });
            return {
                scrollToBottom() {
                    element.scrollTop = element.scrollHeight;
                    pinned = true;
                    report(false);
                },
                dispose() {
                    observer.disconnect();
                    element.removeEventListener('scroll', onScroll);
                },
            };
        },
    };
})();
