/*
 * Holds a JSON object with an integer "limit" and two read-only lists, "events" and "applies", as
 * one immutable record.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so System.Text.Json
/// matches these exact lowercase keys.
/// </summary>
internal sealed record ClipboardRecentResponse(
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("events")] IReadOnlyList<ClipboardRecentEventDto> Events,
    [property: JsonPropertyName("applies")] IReadOnlyList<ClipboardRecentApplyDto> Applies);
