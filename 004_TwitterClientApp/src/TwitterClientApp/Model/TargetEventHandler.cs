/*
 * Delegate types for target events and for target exception events.
 */
using System;

namespace TwitterClientApp.Model
{
  public delegate void TargetEventHandler(Object sender, TargetEventArgs e);
  public delegate void TargetExceptionEventHandler(Object sender, TargetExceptionEventArgs e);
}
