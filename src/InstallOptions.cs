using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Metis;
/// <summary>
/// The two nullable choices can be left unset, unlike Launch.
/// </summary>
public sealed record InstallOptions(bool? DesktopShortcut, bool? Startup, bool Launch);
