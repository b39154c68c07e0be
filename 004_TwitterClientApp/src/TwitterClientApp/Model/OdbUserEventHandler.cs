/*
 * Delegate types for full user, short user and user update events, each with matching args.
 */
using System.Xml.Serialization;

namespace TwitterClientApp.Model
{
  public delegate void OdbUserEventHandler(object sender, OdbUserEventArgs e);
  public delegate void OdbUserShortEventHandler(object sender, OdbUserShortEventArgs e);
  public delegate void UserUpdateEventHandler(object sender, UserUpdateEventArgs e);
}
