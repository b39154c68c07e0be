/*
 * Delegate type for events that carry a TwitterStatusListEventArgs payload.
 */
using TwitterClientApp.Model;

namespace TwitterClientApp.Model
{
  public delegate void TwitterStatusListEventHandler(object sender, TwitterStatusListEventArgs e);
}
