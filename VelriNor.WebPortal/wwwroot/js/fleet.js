// Fleet page helpers: thumbnail visibility (only cards on screen stream) and the CSV download.
const observed = new Map();

const observer = "IntersectionObserver" in window
    ? new IntersectionObserver((entries) => {
        for (const entry of entries) {
            const dotnet = observed.get(entry.target);
            if (dotnet) {
                dotnet.invokeMethodAsync("SetVisible", entry.isIntersecting).catch(() => { });
            }
        }
    }, { rootMargin: "100px" })
    : null;

export function observe(element, dotnet) {
    if (!element) {
        return;
    }
    observed.set(element, dotnet);
    if (observer) {
        observer.observe(element);
    } else {
        dotnet.invokeMethodAsync("SetVisible", true).catch(() => { });
    }
}

export function unobserve(element) {
    if (!element) {
        return;
    }
    observed.delete(element);
    observer?.unobserve(element);
}

export function download(fileName, text, mime) {
    const url = URL.createObjectURL(new Blob([text], { type: mime }));
    const link = document.createElement("a");
    link.href = url;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}
