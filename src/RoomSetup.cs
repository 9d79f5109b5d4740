using System.Text.Json;
using System.Text.Json.Serialization;

namespace SlideDeckRoomClient;

/// <summary>What the room is asked to do when it does its own setup.</summary>
public sealed class SetupRequest
{
    /// <summary>"setup" by default.</summary>
    public string Mode { get; set; } = "setup";
    /// <summary>
    /// These strings start empty rather than null.
    /// </summary>
    public string Folder { get; set; } = "";
    public string ShareName { get; set; } = "";
    public string Account { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Which rules to apply.</summary>
    public List<string> EnabledRules { get; set; } = new();
    /// <summary>
    /// Left false unless set.
    /// </summary>
    public bool SetPrivate { get; set; }
    /// <summary>Whether the account was created rather than an existing one used.</summary>
    public bool CreatedUser { get; set; }
}

/// <summary>One line of what the setup did, for the operator to read back.</summary>
public sealed class SetupStep
{
    public string Name { get; set; } = "";
    public bool Ok { get; set; }
    public string Detail { get; set; } = "";
}

/// <summary>What the setup reports back.</summary>
public sealed class SetupResult
{
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    public string? Error { get; set; }
    public bool CreatedUser { get; set; }
    /// <summary>
    /// Both lists start empty, so rules and steps can be appended without a null check.
    /// </summary>
    public List<string> EnabledRules { get; set; } = new();
    public List<SetupStep> Steps { get; set; } = new();
}
