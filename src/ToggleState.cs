/// <summary>
/// Two-state toggle where Off is 0 and On is 1.
/// </summary>
internal enum ToggleState : int
{
    Off,
    On
}
