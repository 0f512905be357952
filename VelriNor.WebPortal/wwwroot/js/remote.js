// The remote screen: JPEG frames arrive as binary messages on the screen socket and replace the
// image; the operator's mouse and keys on the image go back as the small JSON messages the
// server's RemoteProtocol reads. Reports through the component's OnScreenState
// (connected | closed | error).
export function connect(socketUrl, image, dotnet) {
    const socket = new WebSocket(socketUrl);
    socket.binaryType = "arraybuffer";
    let frameUrl = null;
    let pendingMove = null;
    let closed = false;

    const notify = (state, message) =>
        dotnet.invokeMethodAsync("OnScreenState", state, message ?? null).catch(() => { });

    function send(message) {
        if (socket.readyState === WebSocket.OPEN) {
            socket.send(JSON.stringify(message));
        }
    }

    function point(event) {
        const width = image.clientWidth || 1;
        const height = image.clientHeight || 1;
        return { x: event.offsetX / width, y: event.offsetY / height };
    }

    socket.onmessage = (event) => {
        if (typeof event.data === "string") {
            try {
                if (JSON.parse(event.data).t === "connected") {
                    notify("connected");
                }
            } catch {
                // Not a state message.
            }
            return;
        }
        const url = URL.createObjectURL(new Blob([event.data], { type: "image/jpeg" }));
        const previous = frameUrl;
        frameUrl = url;
        image.src = url;
        if (previous) {
            setTimeout(() => URL.revokeObjectURL(previous), 1000);
        }
    };

    socket.onclose = (event) => {
        if (!closed) {
            notify(event.code === 1000 ? "closed" : "error", event.reason);
        }
    };

    const handlers = {
        mousemove(event) {
            // At most one move per frame.
            if (pendingMove === null) {
                pendingMove = requestAnimationFrame(() => {
                    pendingMove = null;
                    send({ t: "move", ...point(event) });
                });
            }
        },
        mousedown(event) {
            image.focus();
            if (event.button === 0 || event.button === 2) {
                event.preventDefault();
                send({ t: "btn", b: event.button, down: true, ...point(event) });
            }
        },
        mouseup(event) {
            if (event.button === 0 || event.button === 2) {
                event.preventDefault();
                send({ t: "btn", b: event.button, down: false, ...point(event) });
            }
        },
        contextmenu(event) {
            event.preventDefault();
        },
        wheel(event) {
            event.preventDefault();
            send({ t: "wheel", d: event.deltaY < 0 ? 120 : -120, ...point(event) });
        },
        keydown(event) {
            event.preventDefault();
            send({ t: "key", code: event.code, down: true });
        },
        keyup(event) {
            event.preventDefault();
            send({ t: "key", code: event.code, down: false });
        },
        blur() {
            send({ t: "release" });
        },
        dragstart(event) {
            event.preventDefault();
        },
    };

    for (const [name, handler] of Object.entries(handlers)) {
        image.addEventListener(name, handler, name === "wheel" ? { passive: false } : undefined);
    }

    return {
        send,
        dispose() {
            closed = true;
            for (const [name, handler] of Object.entries(handlers)) {
                image.removeEventListener(name, handler);
            }
            if (socket.readyState <= WebSocket.OPEN) {
                socket.close(1000, "closed");
            }
            if (frameUrl) {
                URL.revokeObjectURL(frameUrl);
            }
        },
    };
}
