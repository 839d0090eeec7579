/*
 * Stores the latest button event on a controller element: its pressed flag, analog value and
 * timestamp.
 */
using Rewired;

using UnityEngine;

internal class ControllerSampleState : ElementBase {

    public float Magnitude;
    public bool IsActive;

    /// <summary>
    /// Does nothing per frame, so values stay until the next event or Reset.
    /// </summary>
    public override void Update() {
        
    }

    public override void Reset() {
        Magnitude = 0.0f;
        IsActive = false;
    }

    public override void HandleEvent(ref ControllerElementEvent elementEvent) {
        timestamp = elementEvent.Timestamp;
        IsActive = elementEvent.ButtonState.BoolValue;
        Magnitude = elementEvent.ButtonState.FloatValue;
    }
}
