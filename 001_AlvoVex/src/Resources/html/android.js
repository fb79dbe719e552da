// Injected into the reader page after XMLHttpRequestOverride.js: reports script errors and the
// page load to the app, and opens links to other sites in the device's browser.
(function () {
    var bridge = window.AlvoVexMobileAppInterface;
    if (!bridge) {
        return;
    }

    window.onerror = function (message, source, line, column, error) {
        bridge.trace(JSON.stringify({
            message: String(message),
            source: source,
            line: line,
            column: column,
            stack: error && error.stack ? String(error.stack) : null
        }));
        return false;
    };

    // "Load" records the reader's document-load metric.
    window.addEventListener("load", function () {
        bridge.logEvent("Load", window.location.href);
    });

    var externalProtocols = ["http:", "https:", "mailto:", "tel:"];

    function isExternal(anchor) {
        if (externalProtocols.indexOf(anchor.protocol) < 0) {
            return false;
        }
        return anchor.protocol === "mailto:" || anchor.protocol === "tel:" || anchor.host !== window.location.host;
    }

    document.addEventListener("click", function (event) {
        var anchor = event.target && event.target.closest ? event.target.closest("a[href]") : null;
        if (anchor && isExternal(anchor)) {
            event.preventDefault();
            bridge.openInExternalBrowser(anchor.href);
        }
    }, true);
})();
