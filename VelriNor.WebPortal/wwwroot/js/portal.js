// The portal's page-wide helpers. Components call the global object through JS interop;
// the document hooks below need no component at all (they also work on static pages).
(function () {
    "use strict";

    const year = 60 * 60 * 24 * 365;

    function setCookie(name, value) {
        document.cookie = name + "=" + encodeURIComponent(value) + "; path=/; max-age=" + year + "; samesite=strict; secure";
    }

    function saveBlob(fileName, blob) {
        const url = URL.createObjectURL(blob);
        const link = document.createElement("a");
        link.href = url;
        link.download = fileName;
        document.body.appendChild(link);
        link.click();
        link.remove();
        setTimeout(() => URL.revokeObjectURL(url), 1000);
    }

    window.bradanexPortal = {
        // Names must match UiPreferences.SidebarCookie / ThemeCookie.
        setSidebarCollapsed(collapsed) {
            setCookie("bradanex-sidebar", collapsed ? "1" : "0");
        },
        setTheme(theme) {
            const value = theme === "light" ? "light" : "dark";
            document.documentElement.setAttribute("data-theme", value);
            setCookie("bradanex-theme", value);
        },
        async copyText(text) {
            if (navigator.clipboard && window.isSecureContext) {
                await navigator.clipboard.writeText(text);
                return;
            }
            const area = document.createElement("textarea");
            area.value = text;
            area.setAttribute("readonly", "");
            area.className = "sr-only";
            document.body.appendChild(area);
            area.select();
            document.execCommand("copy");
            area.remove();
        },
        saveTextFile(fileName, mime, text) {
            saveBlob(fileName, new Blob([text], { type: mime }));
        },
    };

    document.addEventListener("click", (event) => {
        // Show or hide the password of the field a toggle names.
        const toggle = event.target.closest("[data-toggle-password]");
        if (toggle) {
            const field = document.getElementById(toggle.getAttribute("data-toggle-password"));
            if (field) {
                const show = field.type === "password";
                field.type = show ? "text" : "password";
                toggle.setAttribute("aria-pressed", show ? "true" : "false");
                toggle.setAttribute("aria-label", show ? "Hide password" : "Show password");
            }
            return;
        }

        // "Reload" links in the connection notices and the error bar.
        const reload = event.target.closest("#components-reconnect-modal a[href], #blazor-error-ui a[href]");
        if (reload) {
            event.preventDefault();
            location.reload();
        }
    });

    // Ctrl+K (or Cmd+K) opens the computer search.
    document.addEventListener("keydown", (event) => {
        if ((event.ctrlKey || event.metaKey) && !event.altKey && event.key.toLowerCase() === "k") {
            const trigger = document.querySelector("[data-bradanex-search-trigger]");
            if (trigger) {
                event.preventDefault();
                trigger.click();
            }
        }
    });
})();
