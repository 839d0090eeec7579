/// <summary>
/// Vibration contract with a three-argument setter and a stop method.
/// </summary>
internal interface IVibrationDevice
{
    void SetVibration(int p0, float p1, bool p2);
    void StopVibration();
}
