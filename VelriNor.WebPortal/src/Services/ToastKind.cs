/*
 * Lists four toast kinds; default(ToastKind) is Info, the member with value 0.
 */
namespace VelriNor.WebPortal.Services;

public enum ToastKind { Info, Success, Warning, Danger }
