// Functions the Blazor code calls through IJSRuntime.

// MainLayout: fills #clock and #dayOfWeek every second.
function clockTimer() {
    const tick = () => {
        const now = new Date();
        const clock = document.getElementById("clock");
        const day = document.getElementById("dayOfWeek");
        if (clock) clock.textContent = now.toLocaleTimeString();
        if (day) day.textContent = now.toLocaleDateString(undefined, { weekday: "long" });
    };
    tick();
    setInterval(tick, 1000);
}

// TextToSpeech: the synthesised audio (a data URI) into the player with that id.
function setAudioSource(id, uri) {
    const player = document.getElementById(id);
    player.src = uri;
    player.play().catch(() => { });
}

// BotHubAnswer: plays audio given as base64 (WAV or MP3).
function playTTSResult(base64) {
    const type = base64.startsWith("UklGR") ? "audio/wav" : "audio/mpeg";
    new Audio("data:" + type + ";base64," + base64).play().catch(() => { });
}

// BotHubAnswer: a short test tone, played when no speech came back.
function playAudioTest() {
    const context = new AudioContext();
    const oscillator = context.createOscillator();
    oscillator.frequency.value = 440;
    oscillator.connect(context.destination);
    oscillator.start();
    oscillator.stop(context.currentTime + 0.5);
}

const recordingSeconds = 4;

// SpeechRecognizer: records a few seconds of the microphone as WAV, posts it to the speech
// service and hands the recognised text back through ShowBusy and ProcessResponse.
async function startRecording(objRef) {
    let text;
    try {
        const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
        const context = new AudioContext();
        const source = context.createMediaStreamSource(stream);
        const processor = context.createScriptProcessor(4096, 1, 1);
        const chunks = [];
        processor.onaudioprocess = e => chunks.push(new Float32Array(e.inputBuffer.getChannelData(0)));
        source.connect(processor);
        processor.connect(context.destination);
        await new Promise(resolve => setTimeout(resolve, recordingSeconds * 1000));
        processor.disconnect();
        source.disconnect();
        stream.getTracks().forEach(track => track.stop());
        await context.close();

        await objRef.invokeMethodAsync("ShowBusy");
        const settings = await (await fetch("appsettings.json")).json();
        const response = await fetch(settings.ApiUrl + "api/speech/recognize", {
            method: "POST",
            headers: { "Content-Type": "audio/wav" },
            body: encodeWav(chunks, context.sampleRate)
        });
        text = await response.text();
    } catch (e) {
        text = "Error: " + e.message;
    }
    await objRef.invokeMethodAsync("ProcessResponse", text);
}

// 16-bit mono PCM in a RIFF/WAVE container.
function encodeWav(chunks, sampleRate) {
    const length = chunks.reduce((n, c) => n + c.length, 0);
    const view = new DataView(new ArrayBuffer(44 + length * 2));
    const text = (offset, s) => [...s].forEach((ch, i) => view.setUint8(offset + i, ch.charCodeAt(0)));
    text(0, "RIFF");
    view.setUint32(4, 36 + length * 2, true);
    text(8, "WAVE");
    text(12, "fmt ");
    view.setUint32(16, 16, true);
    view.setUint16(20, 1, true);
    view.setUint16(22, 1, true);
    view.setUint32(24, sampleRate, true);
    view.setUint32(28, sampleRate * 2, true);
    view.setUint16(32, 2, true);
    view.setUint16(34, 16, true);
    text(36, "data");
    view.setUint32(40, length * 2, true);
    let offset = 44;
    for (const chunk of chunks) {
        for (const sample of chunk) {
            view.setInt16(offset, Math.max(-1, Math.min(1, sample)) * 0x7fff, true);
            offset += 2;
        }
    }
    return new Blob([view], { type: "audio/wav" });
}
