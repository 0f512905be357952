// A browser voice call to a managed PC over the portal's call socket: 16 kHz mono 16-bit PCM
// both ways as binary messages. Reports back through the component's OnCallState
// (connecting | oncall | ended | error) and OnMic (ok | denied | none | unsupported | other).
const WireRate = 16000;

export function start(socketUrl, workletUrl, dotnet) {
    let socket = null;
    let context = null;
    let node = null;
    let stream = null;
    let finished = false;

    const notify = (method, ...args) => dotnet.invokeMethodAsync(method, ...args).catch(() => { });

    function cleanup() {
        stream?.getTracks().forEach((track) => track.stop());
        stream = null;
        node?.disconnect();
        node = null;
        context?.close().catch(() => { });
        context = null;
        if (socket && socket.readyState <= WebSocket.OPEN) {
            socket.close(1000, "hang up");
        }
        socket = null;
    }

    function finish(state, message) {
        if (finished) {
            return;
        }
        finished = true;
        cleanup();
        notify("OnCallState", state, message ?? null);
    }

    // 16 kHz PCM16 from the wire, stretched to the context's rate for the worklet to play.
    function play(buffer) {
        if (!node || !context) {
            return;
        }
        const pcm = new Int16Array(buffer);
        const step = WireRate / context.sampleRate;
        const length = Math.floor(pcm.length / step);
        const samples = new Float32Array(length);
        for (let i = 0; i < length; i++) {
            const at = i * step;
            const left = Math.floor(at);
            const right = Math.min(left + 1, pcm.length - 1);
            const value = pcm[left] + (pcm[right] - pcm[left]) * (at - left);
            samples[i] = value / 0x8000;
        }
        node.port.postMessage({ type: "play", samples }, [samples.buffer]);
    }

    async function microphone() {
        if (!navigator.mediaDevices || !navigator.mediaDevices.getUserMedia) {
            notify("OnMic", "unsupported");
            return null;
        }
        try {
            const media = await navigator.mediaDevices.getUserMedia({
                audio: { channelCount: 1, echoCancellation: true, noiseSuppression: true },
            });
            notify("OnMic", "ok");
            return media;
        } catch (error) {
            const state = error && error.name === "NotAllowedError" ? "denied"
                : error && (error.name === "NotFoundError" || error.name === "OverconstrainedError") ? "none"
                : "other";
            notify("OnMic", state);
            return null;
        }
    }

    async function begin() {
        notify("OnCallState", "connecting", null);
        try {
            context = new AudioContext();
            await context.audioWorklet.addModule(workletUrl);
            node = new AudioWorkletNode(context, "pcm-bridge", {
                numberOfInputs: 1,
                numberOfOutputs: 1,
                outputChannelCount: [1],
            });
            node.connect(context.destination);
            node.port.onmessage = (event) => {
                if (socket && socket.readyState === WebSocket.OPEN) {
                    socket.send(event.data);
                }
            };

            stream = await microphone();
            if (finished) {
                cleanup();
                return;
            }
            if (stream) {
                context.createMediaStreamSource(stream).connect(node);
            }
            await context.resume();
        } catch (error) {
            finish("error", "This browser can't play the call's audio.");
            return;
        }

        socket = new WebSocket(socketUrl);
        socket.binaryType = "arraybuffer";
        socket.onmessage = (event) => {
            if (typeof event.data === "string") {
                try {
                    if (JSON.parse(event.data).t === "oncall") {
                        notify("OnCallState", "oncall", null);
                    }
                } catch {
                    // Not a state message.
                }
                return;
            }
            play(event.data);
        };
        socket.onclose = (event) => {
            if (event.code === 1000) {
                finish("ended", null);
            } else {
                finish("error", event.reason || "The call couldn't be connected.");
            }
        };
    }

    begin();

    return {
        setMuted(muted) {
            node?.port.postMessage({ type: "mute", muted: !!muted });
        },
        hangUp() {
            finish("ended", null);
        },
        dispose() {
            finished = true;
            cleanup();
        },
    };
}
