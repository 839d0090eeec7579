/*
 * Disposable resource refreshed through Update and ranked by UpdateOrder.
 */
using System;

internal interface IUpdatableResource : IDisposable
{
	int UpdateOrder { get; }

	void Update();
}
