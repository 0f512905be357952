using System.Runtime.InteropServices;
using System.Text;
using VelriNor.Shared.Licensing;

namespace VelriNor.Console.Services;

/// <summary>Support and licensing contact details for the clients. The built-in support address is
///  used until Server provides its own <c>SupportEmail</c>.</summary>
public static class SupportInfo
{
   public const string BuyUrl = "https://vendor.example/fortress-remote-monitoring-software.html";

   /// <summary>Support email from <see cref="LicenseStatusData.SupportEmail"/> (read from Server), or
   ///  the built-in default before the licence has been fetched.</summary>
   public static string SupportEmail(LicenseStatusData? status)
      => string.IsNullOrWhiteSpace(status?.SupportEmail) ? "info@vendor.example" : status!.SupportEmail!;

   /// <summary>Support case about the licence itself, with the installation id in the subject.</summary>
   public static string LicenceMailto(LicenseStatusData? status)
      => Mailto(SupportEmail(status), $"VelriNor licence — {status?.InstallationId ?? "installation id on the Licensing page"}", null);

   /// <summary>Support case with the customer and installation already on the message.</summary>
   public static string SupportMailto(LicenseStatusData? status, string diagnostics, string? hostName = null)
   {
      // Built-in trial is not a registered customer account.
      var who = string.IsNullOrWhiteSpace(status?.Customer) || status!.IsBuiltInTrial
         ? hostName ?? Environment.MachineName
         : status.Customer;
      // The blank lines leave room for the user's text above the diagnostics. Line breaks are
      // CRLF, which mail clients expect.
      return Mailto(SupportEmail(status), $"VelriNor support — {who}",
         $"Please describe the problem here:\r\n\r\n\r\n---- Diagnostics ----\r\n{diagnostics}");
   }

   /// <returns>A mailto: link with both the subject and the (optional) body url-encoded.</returns>
   public static string Mailto(string to, string subject, string? body)
      => $"mailto:{to}?subject={Uri.EscapeDataString(subject)}"
       + (body is null ? "" : $"&body={Uri.EscapeDataString(body)}");

   /// <summary>Environment details for a support case. Deliberately no access token.</summary>
   public static string BuildDiagnostics(string app, string? appVersion, LicenseStatusData? status, string? userEmail, string? os = null)
   {
      var sb = new StringBuilder();
      sb.AppendLine($"Product: {app} {appVersion ?? "unknown"}");
      // Server version comes from the licence status, so it is unknown whenever the licence could
      // not be read.
      sb.AppendLine($"Server version: {status?.ServerVersion ?? "unknown"}");
      if (status is null)
      {
         // A null status is what the monitor holds until its first successful read, so it is
         // reported as an unreachable Server.
         sb.AppendLine("License: unavailable (Server not reachable)");
      }
      else
      {
         sb.AppendLine($"Edition: {status.TierLabel} ({status.TypeLabel}{(status.IsBuiltInTrial ? ", built-in trial" : "")})");
         sb.AppendLine($"License status: {LicenseDisplay.PillText(status)} — {LicenseDisplay.DaysLeftText(status)}");
         sb.AppendLine($"License id: {status.LicenseId}");
         // ToData turns an empty installation id from Server into null, and this text then prints
         // instead.
         sb.AppendLine($"Installation id: {status.InstallationId ?? "(visible to license administrators)"}");
         sb.AppendLine($"Seats: {status.SeatsUsed} of {status.Seats} in use");
      }
      // The caller can pass the OS text; otherwise it is the description of the OS this process
      // runs on.
      sb.AppendLine($"OS: {os ?? RuntimeInformation.OSDescription}");
      sb.AppendLine($"Signed in as: {(string.IsNullOrWhiteSpace(userEmail) ? "unknown" : userEmail)}");
      // UTC so reports from different time zones compare directly. Append, not AppendLine, leaves
      // no trailing line break in the email body.
      sb.Append($"Generated: {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC");
      return sb.ToString();
   }

   /// <summary>Shown before opening an email, whatever client it is.</summary>
   public static readonly IReadOnlyList<string> BeforeYouContactUs =
   [
      "Check that the VelriNor Server service is running and reachable from this computer.",
      "For a computer that does not show up, restart the VelriNor Agent service on it.",
      "Note what you did just before the problem and, if you can, take a screenshot of any error message.",
      "Copy the diagnostics below into your email — they contain no passwords or tokens.",
   ];
}
