/*
 * Delegate type for talk events, passing the sender and TalkEventArgs.
 */
using System;

namespace TwitterClientApp.Model
{
  public delegate void TalkEventHandler(Object sender, TalkEventArgs e);
}
