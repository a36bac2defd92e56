using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel;

/// <summary>
/// A registry, shared through the AppDomain, where another mod can offer named values of a body - how to read them
/// and which of them may be written - without either mod referencing the other.
/// </summary>
public static class ScriptBus
{
    /// <summary>
    /// Every mod using this key shares one dictionary, so the key and entry layout must stay the
    /// same.
    /// </summary>
    private const string Key = "JalnoRex.ScriptBus.v1";

    private static Dictionary<int, object[]> Shared
    {
        get
        {
            // The stored value is checked by type; data of another type under the key is replaced.
            if (AppDomain.CurrentDomain.GetData(Key) is Dictionary<int, object[]> live)
            {
                return live;
            }
            var fresh = new Dictionary<int, object[]>();
            AppDomain.CurrentDomain.SetData(Key, fresh);
            return fresh;
        }
    }

    /// <summary>
    /// Offers the values of `body`: index N of `names` is a value, `writable` says whether it may be set, and `get`
    /// and `set` read and write it. Offering again replaces what was there.
    /// </summary>
    public static void Offer(Rigidbody body, string[] names, bool[] writable,
        Func<int, float> get, Action<int, float> set)
    {
        if (body == null || names == null || names.Length == 0)
        {
            return;
        }
        // Entry layout is [body, names, writable, get, set]; Find and Bodies read it by these
        // positions.
        Shared[body.GetInstanceID()] = new object[] { body, names, writable, get, set };
    }

    public static void Withdraw(Rigidbody body)
    {
        if (body != null)
        {
            Shared.Remove(body.GetInstanceID());
        }
    }

    /// <summary>
    /// What `body` offered, if anything.
    /// </summary>
    public static bool Find(Rigidbody body, out string[] names, out bool[] writable,
        out Func<int, float> get, out Action<int, float> set)
    {
        names = null;
        writable = null;
        get = null;
        set = null;
        // Instance IDs can be reused, so the stored body is checked against the one asked for.
        if (body == null || !Shared.TryGetValue(body.GetInstanceID(), out var held) || held.Length < 5)
        {
            return false;
        }
        if (held[0] is not Rigidbody offered || offered == null || offered != body)
        {
            return false;
        }
        names = held[1] as string[];
        writable = held[2] as bool[];
        get = held[3] as Func<int, float>;
        set = held[4] as Action<int, float>;
        // `writable` and `set` may be null; names and get must be present.
        return names != null && get != null;
    }

    /// <summary>
    /// The offered bodies that still exist and are active. Entries for the others are dropped.
    /// </summary>
    public static List<Rigidbody> Bodies()
    {
        var bodies = new List<Rigidbody>();
        var dead = new List<int>();
        foreach (var entry in Shared)
        {
            var body = entry.Value.Length > 0 ? entry.Value[0] as Rigidbody : null;
            if (body == null || !body.gameObject.activeInHierarchy)
            {
                dead.Add(entry.Key);
                continue;
            }
            bodies.Add(body);
        }
        // Removed after the loop, since a dictionary cannot change while it is enumerated.
        foreach (var instanceId in dead)
        {
            Shared.Remove(instanceId);
        }
        return bodies;
    }
}
