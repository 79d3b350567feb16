/// <summary>
/// Two punch kit modes; SingleRotating is the zero default.
/// </summary>
public enum PunchKitMode { SingleRotating, Directional }
