/*
 * Declares what a disposable controller input source provides: per-loop updating, polling,
 * connection checks, source comparison, vibration and release.
 */
using System;

internal interface IControllerSource : IDisposable {

    #region Methods

    void Update(Rewired.UpdateLoopType updateLoop);
    void Initialize();
    void Refresh();
    void Poll();

    bool IsConnected();
    bool IsSameSource(IControllerSource system);

    void SetVibration(int joyIndex, float duration, bool presetVibration);
    void Release();

    #endregion

}
