using Rewired;
using System;

internal interface IUpdateLoopListener
{
  void Update3();
  void Update2(UpdateLoopType updateLoop);
  void Initialize();
  void Reset();
  void Shutdown();
}

internal interface IUpdateTarget : IDisposable
{
  void Update();
}

internal delegate void NotifyHandler();

internal delegate void ActionHandler();
