/*
 * Holds server-authoritative shared state for the active realm and replicates it to clients with a
 * hand-written serializer every 0.1 s. Realm code reads the generic arrays f, i and s and a pair
 * of values per player, but changes reach clients only after Dirty is called on the server. Events
 * are raised on the server, played there at once, and kept in a 16-slot ring keyed by sequence
 * number. Clients replay, in sequence order, every ring entry newer than the last one they played.
 * Instance tracks the most recently awakened copy.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss;

/// <summary>Shared realm state, synced from the server as a fixed set of floats, ints and strings, plus
/// per-player values and a short ring of events.</summary>
public class GauntletNet : NetworkBehaviour
{
    /// <summary>
    /// These counts bound the wire format, where each used length is sent as a single byte.
    /// </summary>
    public const int Floats = 48;
    public const int Ints = 32;
    public const int Strings = 8;
    public const int MaxPlayers = 8;

    /// <summary>
    /// Stays -1 until ResetFor. The HUD compares it with the current realm's Index.
    /// </summary>
    public int realm = -1;
    public int step;
    public int seed;

    /// <summary>
    /// The arrays are readonly, but their contents are not. Writers must call Dirty for the changes
    /// to be sent.
    /// </summary>
    public readonly float[] f = new float[Floats];
    public readonly int[] i = new int[Ints];
    public readonly string[] s = new string[Strings];

    // Per-player values, keyed by network id.
    private readonly uint[] pid = new uint[MaxPlayers];
    /// <summary>
    /// Parallel to pid, where an id of 0 marks a free slot.
    /// </summary>
    private readonly float[] pa = new float[MaxPlayers];
    private readonly float[] pb = new float[MaxPlayers];

    public static GauntletNet Instance { get; private set; }

    internal static GameObject Prefab;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void Dirty()
    {
        // On a client this does nothing, and local writes are overwritten by the next
        // OnDeserialize.
        if (NetworkServer.active) SetDirtyBit(1u);
    }

    /// <summary>
    /// Clears every value and player slot. The event ring and its sequence counters are kept.
    /// </summary>
    public void ResetFor(int realmIndex, int newSeed)
    {
        realm = realmIndex;
        step = 0;
        seed = newSeed;
        for (int k = 0; k < Floats; k++) f[k] = 0f;
        for (int k = 0; k < Ints; k++) i[k] = 0;
        for (int k = 0; k < Strings; k++) s[k] = "";
        for (int k = 0; k < MaxPlayers; k++) { pid[k] = 0u; pa[k] = 0f; pb[k] = 0f; }
        Dirty();
    }

    private static uint IdOf(CharacterBody b)
    {
        // A null or destroyed body maps to 0, which Slot treats as no player.
        if (!b) return 0u;
        return b.netId.Value;
    }

    /// <summary>
    /// Finds the existing slot for an id. When create is set, it takes the first free slot instead,
    /// and on the server it then reuses a slot whose object can no longer be found.
    /// </summary>
    private int Slot(uint id, bool create)
    {
        if (id == 0u) return -1;
        for (int k = 0; k < MaxPlayers; k++) if (pid[k] == id) return k;
        if (!create) return -1;
        for (int k = 0; k < MaxPlayers; k++) if (pid[k] == 0u) { pid[k] = id; pa[k] = 0f; pb[k] = 0f; return k; }
        if (NetworkServer.active)
        {
            // Reuse a slot whose player is gone
            for (int k = 0; k < MaxPlayers; k++)
                if (!NetworkServer.FindLocalObject(new NetworkInstanceId(pid[k])))
                { pid[k] = id; pa[k] = 0f; pb[k] = 0f; return k; }
        }
        // Reached when all eight slots hold live players, or on a client with no free slot. SetP
        // then drops the write.
        return -1;
    }

    /// <summary>
    /// Reads never claim a slot, and an unknown player reads 0.
    /// </summary>
    public float PA(CharacterBody b) { int k = Slot(IdOf(b), false); return k < 0 ? 0f : pa[k]; }
    public float PB(CharacterBody b) { int k = Slot(IdOf(b), false); return k < 0 ? 0f : pb[k]; }
    public bool HasP(CharacterBody b) { return Slot(IdOf(b), false) >= 0; }

    /// <summary>
    /// Passing dirty false lets a caller batch several player writes under a single Dirty.
    /// </summary>
    public void SetP(CharacterBody b, float a, float bValue, bool dirty = true)
    {
        int k = Slot(IdOf(b), true);
        if (k < 0) return;
        pa[k] = a; pb[k] = bValue;
        if (dirty) Dirty();
    }

    // Shared events. The server plays the event itself, then syncs it so each client plays it too.
    public void Event(int kind, Vector3 pos, float a = 0f, int b = 0)
    {
        // Only the server can raise events.
        if (!NetworkServer.active) return;
        eventSeq++;
        // The slot is the sequence number modulo 16. For example, seq 17 overwrites slot 1, which
        // held seq 1.
        events[eventSeq % EventSlots] = new Ev { seq = eventSeq, kind = kind, pos = pos, a = a, b = b };
        lastPlayed = eventSeq;
        Play(kind, pos, a, b);
        Dirty();
    }

    // A ring of the most recent events, sent with every sync.
    public const int EventSlots = 16;
    private readonly Ev[] events = new Ev[EventSlots];
    private int eventSeq, lastPlayed;

    private void Play(int kind, Vector3 pos, float a, int b)
    {
        // Negative kinds go to Gauntlet.FrameworkEvent and the rest to the synced realm's OnEvent.
        // Each failure is logged, so one bad handler does not stop the rest of a batch.
        if (kind < 0) { try { Gauntlet.FrameworkEvent(kind, pos, a, b); } catch (System.Exception e) { Log.Warning($"Gauntlet event {kind} failed: {e.Message}"); } return; }
        Realm realm = Gauntlet.Get(this.realm);
        if (realm == null) return;
        try { realm.OnEvent(kind, pos, a, b); }
        catch (System.Exception e) { Log.Warning($"Realm event {kind} failed: {e.Message}"); }
    }

    // -- Replication -------------------------------------------------------------
    // Hand-written wire format; trailing empty entries are not sent.

    public override float GetNetworkSendInterval() { return 0.1f; }

    /// <summary>
    /// Writes the full state on every sync whatever the dirty bits, so OnDeserialize can overwrite
    /// everything.
    /// </summary>
    public override bool OnSerialize(NetworkWriter w, bool initialState)
    {
        w.Write(realm);
        w.Write(step);
        w.Write(seed);

        // Only trailing zeros are trimmed. If f[0..4] are set and the rest are 0, nf is 5, and
        // zeros before the last set value are still sent.
        int nf = Floats;
        while (nf > 0 && f[nf - 1] == 0f) nf--;
        w.Write((byte)nf);
        for (int k = 0; k < nf; k++) w.Write(f[k]);

        int ni = Ints;
        while (ni > 0 && i[ni - 1] == 0) ni--;
        w.Write((byte)ni);
        for (int k = 0; k < ni; k++) w.Write(i[k]);

        int ns = Strings;
        while (ns > 0 && string.IsNullOrEmpty(s[ns - 1])) ns--;
        w.Write((byte)ns);
        for (int k = 0; k < ns; k++) w.Write(s[k] ?? "");

        int np = 0;
        // np is the highest used slot plus one, so empty slots below it are sent and slot
        // positions stay the same on clients.
        for (int k = 0; k < MaxPlayers; k++) if (pid[k] != 0u) np = k + 1;
        w.Write((byte)np);
        for (int k = 0; k < np; k++) { w.Write(pid[k]); w.Write(pa[k]); w.Write(pb[k]); }

        w.Write(eventSeq);
        int ne = 0;
        // Counts only entries within the last 16 sequence numbers. With eventSeq 20, seq 5 to 20
        // qualify. The write loop below uses the same test, so the count matches the entries
        // written.
        for (int k = 0; k < EventSlots; k++) if (events[k].seq > 0 && events[k].seq > eventSeq - EventSlots) ne++;
        w.Write((byte)ne);
        for (int k = 0; k < EventSlots; k++)
        {
            Ev e = events[k];
            if (e.seq <= 0 || e.seq <= eventSeq - EventSlots) continue;
            w.Write(e.seq);
            // kind travels as a 16-bit value, and the reader reads it with ReadInt16.
            w.Write((short)e.kind);
            w.Write(e.pos);
            w.Write(e.a);
            w.Write(e.b);
        }
        return true;
    }

    public override void OnDeserialize(NetworkReader r, bool initialState)
    {
        // Reads must mirror the write order in OnSerialize exactly.
        realm = r.ReadInt32();
        step = r.ReadInt32();
        seed = r.ReadInt32();

        int nf = r.ReadByte();
        // Entries past the sent count are reset, because the server trimmed them as zero or empty.
        for (int k = 0; k < Floats; k++) f[k] = k < nf ? r.ReadSingle() : 0f;
        int ni = r.ReadByte();
        for (int k = 0; k < Ints; k++) i[k] = k < ni ? r.ReadInt32() : 0;
        int ns = r.ReadByte();
        for (int k = 0; k < Strings; k++) s[k] = k < ns ? r.ReadString() : "";
        int np = r.ReadByte();
        for (int k = 0; k < MaxPlayers; k++)
        {
            if (k < np) { pid[k] = r.ReadUInt32(); pa[k] = r.ReadSingle(); pb[k] = r.ReadSingle(); }
            else { pid[k] = 0u; pa[k] = 0f; pb[k] = 0f; }
        }

        int serverSeq = r.ReadInt32();
        int ne = r.ReadByte();
        Ev[] incoming = new Ev[ne];
        for (int k = 0; k < ne; k++)
            incoming[k] = new Ev { seq = r.ReadInt32(), kind = r.ReadInt16(), pos = r.ReadVector3(), a = r.ReadSingle(), b = r.ReadInt32() };

        if (NetworkServer.active) return;   // the host already played its own copy when it raised the event
        eventSeq = serverSeq;
        if (initialState) { lastPlayed = serverSeq; return; }   // joined late: skip events that happened before us
        // Ring slots come in slot order, which differs from sequence order after wrap-around, so
        // they are sorted to play in the order raised.
        System.Array.Sort(incoming, (x, y) => x.seq.CompareTo(y.seq));
        foreach (Ev e in incoming)
        {
            // Each sync resends the whole ring, so already-played entries are skipped. If more
            // than 16 events are raised between two syncs, the oldest are never played here.
            if (e.seq <= lastPlayed) continue;
            lastPlayed = e.seq;
            Play(e.kind, e.pos, e.a, e.b);
        }
    }

    private struct Ev { public int seq, kind, b; public Vector3 pos; public float a; }

    // -- Prefab and spawning ------------------------------------------------------------

    internal static void BuildPrefab()
    {
        Prefab = Gauntlet.NewNetworked("CocoaGauntletNet");
        Prefab.AddComponent<GauntletNet>();
    }

    internal static GauntletNet SpawnServer()
    {
        // Reuses any existing instance instead of spawning a second one.
        if (Instance) return Instance;
        if (!Prefab || !NetworkServer.active) return null;
        GameObject go = Instantiate(Prefab);
        NetworkServer.Spawn(go);
        return go.GetComponent<GauntletNet>();
    }
}
