/*
 * Delegate types for status events in three forms (general, opened and added), each with matching
 * args.
 */
using System.Xml.Serialization;

namespace TwitterClientApp.Model
{
  public delegate void OdbStatusEventHandler(object sender, OdbStatusEventArgs e);
  public delegate void OdbStatusOpenedEventHandler(object sender, OdbStatusOpenedEventArgs e);
  public delegate void OdbStatusAddedEventHandler(object sender, OdbStatusAddedEventArgs e);
}
