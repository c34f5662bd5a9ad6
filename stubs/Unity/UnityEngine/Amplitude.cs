// Stand-in for the Amplitude analytics SDK: events are written to the log, nothing is sent.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Amplitude
{
    private static readonly Dictionary<string, Amplitude> instances = new Dictionary<string, Amplitude>();
    private readonly string name;

    private Amplitude(string name)
    {
        this.name = name;
    }

    public static Amplitude getInstance(string instanceName)
    {
        if (!instances.TryGetValue(instanceName, out var instance)) instances[instanceName] = instance = new Amplitude(instanceName);
        return instance;
    }

    /// <summary>
    /// The apiKey is ignored in this stub; the SDK needs it to send events.
    /// </summary>
    public void init(string apiKey) => Debug.Log("Amplitude[" + name + "]: init");

    public void logEvent(string eventName) => Debug.Log("Amplitude[" + name + "]: " + eventName);

    public void logEvent(string eventName, IDictionary<string, object> properties)
        => Debug.Log("Amplitude[" + name + "]: " + eventName + " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)));

    public void setUserProperty(string property, object value) => Debug.Log("Amplitude[" + name + "]: user property " + property + "=" + value);

    public void setUserId(string userId) => Debug.Log("Amplitude[" + name + "]: user " + userId);
}
