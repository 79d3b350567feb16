/// <summary>
/// Holds the drop authority that decides token drops. GameManager installs the local one at boot.
/// </summary>
public static class DropAuthority
{
    public static IDropAuthority Instance { get; private set; }

    public static void SetInstance(IDropAuthority authority)
    {
        Instance = authority;
    }
}
