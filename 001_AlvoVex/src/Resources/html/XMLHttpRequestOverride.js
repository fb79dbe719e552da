// Injected first into the reader page. Android hands an intercepted request to the app without
// its body, so before each XMLHttpRequest with a body is sent, the body is recorded through the
// bridge under the request's method and "path?query"; ReaderWebViewClient looks it up by the same
// key when the request arrives.
(function () {
    var bridge = window.AlvoVexMobileAppInterface;
    if (!bridge || window.XMLHttpRequest.prototype.__alvovexPayloadRecorder) {
        return;
    }

    // XHR upper-cases only these methods; any other name is sent as the page wrote it.
    var normalizedMethods = ["DELETE", "GET", "HEAD", "OPTIONS", "POST", "PUT"];

    function normalizeMethod(method) {
        var upper = String(method).toUpperCase();
        return normalizedMethods.indexOf(upper) >= 0 ? upper : String(method);
    }

    // The native side keys by the decoded path and query of the URL, without scheme and host.
    function pathAndQuery(url) {
        var parsed = new URL(url, document.baseURI);
        var key = parsed.pathname;
        if (parsed.search.length > 1) {
            key += parsed.search;
        }
        try {
            return decodeURIComponent(key);
        } catch (e) {
            return key;
        }
    }

    function bodyText(body) {
        if (typeof body === "string") {
            return body;
        }
        if (body instanceof URLSearchParams) {
            return body.toString();
        }
        if (body instanceof ArrayBuffer || ArrayBuffer.isView(body)) {
            return new TextDecoder("utf-8").decode(body);
        }
        return null;
    }

    var proto = window.XMLHttpRequest.prototype;
    var open = proto.open;
    var send = proto.send;
    proto.__alvovexPayloadRecorder = true;

    proto.open = function (method, url) {
        this.__alvovexMethod = method;
        this.__alvovexUrl = url;
        return open.apply(this, arguments);
    };

    // GET and HEAD requests are sent without a body, so nothing is recorded for them.
    proto.send = function (body) {
        var method = this.__alvovexMethod === undefined ? "" : normalizeMethod(this.__alvovexMethod);
        if (body !== undefined && body !== null && method !== "" && method !== "GET" && method !== "HEAD") {
            try {
                var text = bodyText(body);
                if (text !== null) {
                    bridge.recordPayload(method, pathAndQuery(this.__alvovexUrl), text);
                }
            } catch (e) {
                bridge.trace("recordPayload failed: " + e);
            }
        }
        return send.apply(this, arguments);
    };
})();
