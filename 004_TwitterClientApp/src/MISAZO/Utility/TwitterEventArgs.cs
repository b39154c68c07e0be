/*
 * Delegate types for Twitter streaming events (a received status, a deletion, a streaming error, a
 * disconnect and a limit notice), each taking the sender and its matching event-args object.
 */
using MISAZO.JsonParser;

namespace MISAZO.Utility
{
  public delegate void TwitterStatusReceivedEventHandler(object sender, TwitterStatusReceivedEventArgs args);
  public delegate void TwitterDeleteReceivedEventHandler(object sender, TwitterDeleteReceivedEventArgs args);
  public delegate void TwitterStreamingErrorEventHandler(object sender, TwitterStreamingErrorEventArgs args);
  public delegate void TwitterDisconnectedEventHandler(object sender, TwitterDisconnectedEventArgs args); 
  public delegate void TwitterLimitReceivedEventHandler(object sender, TwitterLimitReceivedEventArgs args); 
}
