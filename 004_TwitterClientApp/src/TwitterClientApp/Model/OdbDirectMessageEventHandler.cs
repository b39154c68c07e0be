/*
 * Delegate types for direct message events in three forms (general, opened and added), each with
 * its own event-args type.
 */
using System.Xml.Serialization;

namespace TwitterClientApp.Model
{
  public delegate void OdbDirectMessageEventHandler(object sender, OdbDirectMessageEventArgs e);
  public delegate void OdbDirectMessageOpenedEventHandler(object sender, OdbDirectMessageOpenedEventArgs e);
  public delegate void OdbDirectMessageAddedEventHandler(object sender, OdbDirectMessageAddedEventArgs e);
}
