/*
 * Keeps a static round-trip time to one address up to date: while polling is on, a coroutine on
 * the single instance pings, waits up to two seconds for a reply, stores the time, pauses two
 * seconds and repeats. Awake must run before SetUpdate, which starts the coroutine through the
 * instance stored there.
 */
using System.Collections;
using UnityEngine;

namespace Valrara.Multiplayer
{
  public class ValraraPingSync : MonoBehaviour
  {

    private static ValraraPingSync m_pingSync;
    private void Awake()
    {
      m_pingSync = this;
      DebugPlus.Log("PingSync Ready!");
    }

    public static int m_myPing { get; private set; }
    public static bool m_doPing { get; private set; }
    public static string m_targetAddress { get; private set; }
    public static void SetUpdate(bool _value, string addressIP)
    {
      // Repeated calls with the same flag are ignored, so a second true neither changes the
      // address nor starts a second loop.
      if (m_doPing == _value)
      {
        return;
      }
      DebugPlus.Log("ClientPing [" + _value.ToString() + "][Value: " + addressIP + " ]");
      m_doPing = _value;
      if (_value)
      {
        m_targetAddress = addressIP;
        m_pingSync.StartCoroutine(m_pingSync.WaitForPing());
      }
    }
    IEnumerator WaitForPing()
    {
      Ping pingingThing = new Ping(m_targetAddress);
      float pingStart = Time.time;
      while (!pingingThing.isDone && Time.time < pingStart + 2f)
      {
        yield return null;
      }
      m_myPing = pingingThing.time;

      yield return new WaitForSeconds(2f);
      if(m_doPing)
      {
        StartCoroutine(WaitForPing());
      }
    }
  }
}
