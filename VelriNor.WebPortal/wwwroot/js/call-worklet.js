// The call's audio bridge, running on the audio thread. Microphone input is taken down to
// 16 kHz mono 16-bit and posted to the page in 20 ms chunks; samples the page posts back
// (already at the context's rate) are played in order.
const WireRate = 16000;
const ChunkSamples = WireRate / 50;
const MaxQueuedChunks = 50;

class PcmBridge extends AudioWorkletProcessor {
    constructor() {
        super();
        this.step = sampleRate / WireRate;
        this.position = 0;
        this.pending = [];
        this.queue = [];
        this.current = null;
        this.offset = 0;
        this.muted = false;
        this.port.onmessage = (event) => {
            const message = event.data;
            if (message.type === "play") {
                if (this.queue.length >= MaxQueuedChunks) {
                    this.queue.shift(); // fall behind no further than about a second
                }
                this.queue.push(message.samples);
            } else if (message.type === "mute") {
                this.muted = message.muted;
            }
        };
    }

    process(inputs, outputs) {
        const input = inputs[0] && inputs[0][0];
        if (input && input.length > 0) {
            while (this.position < input.length) {
                this.pending.push(this.muted ? 0 : input[Math.floor(this.position)]);
                this.position += this.step;
            }
            this.position -= input.length;
            while (this.pending.length >= ChunkSamples) {
                const chunk = new Int16Array(ChunkSamples);
                for (let i = 0; i < ChunkSamples; i++) {
                    const s = Math.max(-1, Math.min(1, this.pending[i]));
                    chunk[i] = s < 0 ? s * 0x8000 : s * 0x7fff;
                }
                this.pending.splice(0, ChunkSamples);
                if (!this.muted) {
                    this.port.postMessage(chunk.buffer, [chunk.buffer]);
                }
            }
        }

        const output = outputs[0];
        const channel = output[0];
        for (let i = 0; i < channel.length; i++) {
            if (!this.current || this.offset >= this.current.length) {
                this.current = this.queue.shift() || null;
                this.offset = 0;
                if (!this.current) {
                    channel.fill(0, i);
                    break;
                }
            }
            channel[i] = this.current[this.offset++];
        }
        for (let c = 1; c < output.length; c++) {
            output[c].set(channel);
        }
        return true;
    }
}

registerProcessor("pcm-bridge", PcmBridge);
