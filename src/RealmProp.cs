/*
 * Makes a networked interactable whose only synced data is its realm index, slot and state.
 * Everything visible about it comes from the Realm that index resolves to. Each frame it rebuilds
 * its visual child when the state changes and lets the realm update it, and in LateUpdate it may
 * move to a position the realm supplies. Prompt text, availability and scanner visibility are
 * asked of the realm. Interactions on the server are forwarded to GauntletHost.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss;

/// <summary>An interactable realm object. It syncs its realm, slot and state and leaves its visual, context
/// text and availability to its realm; interactions are handed to the host on the server.</summary>
public class RealmProp : NetworkBehaviour, IInteractable
{
    public int state;
    public int slot;
    /// <summary>
    /// Every realm-dependent method treats a null Realm as inert.
    /// </summary>
    public int realm = -1;

    public Realm Realm => Gauntlet.Get(realm);

    private Transform visual;
    private SphereCollider trigger;
    public float spawnedAt;
    /// <summary>
    /// Matches no real state at first, so the first Update with a realm always builds the visual.
    /// </summary>
    private int builtState = int.MinValue;

    internal static GameObject Prefab;

    public void SetState(int newState)
    {
        // On a client the change stays local until the next sync overwrites it.
        if (state == newState) return;
        state = newState;
        if (NetworkServer.active) SetDirtyBit(1u);
    }

    public override bool OnSerialize(NetworkWriter w, bool initialState)
    {
        w.Write(realm);
        w.Write(slot);
        w.Write(state);
        return true;
    }

    public override void OnDeserialize(NetworkReader r, bool initialState)
    {
        realm = r.ReadInt32();
        slot = r.ReadInt32();
        state = r.ReadInt32();
    }

    private void Start()
    {
        spawnedAt = Time.time;
        // Looks up the trigger child created in BuildPrefab.
        Transform tr = transform.Find("Trigger");
        trigger = tr ? tr.GetComponent<SphereCollider>() : null;
    }

    private void Update()
    {
        Realm r = Realm;
        if (r == null) return;
        // Rebuilds on a state change or after the visual has been destroyed.
        if (builtState != state || !visual)
        {
            builtState = state;
            // Unity defers Destroy to the end of the frame, so the old and new visuals coexist for
            // that frame.
            if (visual) Destroy(visual.gameObject);
            visual = new GameObject("Visual").transform;
            visual.SetParent(transform, false);
            try { r.BuildProp(visual, slot, state); } catch (Exception e) { Log.Warning("Realm prop visual failed: " + e.Message); }
            // The realm's radius for this slot replaces the 3.2 default from the prefab.
            if (trigger) trigger.radius = r.PropRadius(slot);
        }
        // Errors here are ignored silently on every frame.
        try { r.UpdateProp(transform, slot, state, GauntletNet.Instance); } catch { }
    }

    private void LateUpdate()
    {
        Realm r = Realm;
        if (r == null) return;
        try
        {
            // The prop moves only when PropFollow returns true.
            if (r.PropFollow(slot, state, GauntletNet.Instance, out Vector3 foot)) transform.position = foot;
        }
        catch { }
    }

    public string GetContextString(Interactor activator)
    {
        Realm r = Realm;
        if (r == null) return "";
        return r.PropContext(slot, state);
    }

    public Interactability GetInteractability(Interactor activator)
    {
        Realm r = Realm;
        // Clients can interact only with props of their local realm, while the server accepts any
        // realm.
        if (r == null || (Gauntlet.LocalRealm != realm && !NetworkServer.active)) return Interactability.Disabled;
        CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
        // A throwing realm makes the prop unavailable.
        try { return r.PropAvailable(slot, state, GauntletNet.Instance, body) ? Interactability.Available : Interactability.Disabled; }
        catch { return Interactability.Disabled; }
    }

    public void OnInteractionBegin(Interactor activator)
    {
        // Only the server acts, and the body may be null.
        if (!NetworkServer.active) return;
        CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
        GauntletHost.Instance?.OnInteract(this, body);
    }

    public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) { return false; }
    public bool ShouldShowOnScanner()
    {
        Realm r = Realm;
        return r != null && r.PropOnScanner(slot);
    }
    public bool ShouldProximityHighlight() { return true; }

    internal static void BuildPrefab()
    {
        Prefab = Gauntlet.NewNetworked("CocoaRealmProp");
        Prefab.AddComponent<RealmProp>();
        // Sits on the pickups layer. The EntityLocator below points hits on this collider back to
        // the prop root.
        GameObject trig = new("Trigger") { layer = LayerIndex.pickups.intVal };
        trig.transform.SetParent(Prefab.transform, false);
        trig.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        SphereCollider col = trig.AddComponent<SphereCollider>();
        col.isTrigger = true;
        col.radius = 3.2f;
        trig.AddComponent<EntityLocator>().entity = Prefab;
    }

    internal static RealmProp Spawn(int realmIndex, int slot, int state, Vector3 foot, float yaw)
    {
        if (!Prefab || !NetworkServer.active) return null;
        GameObject go = Instantiate(Prefab, foot, Quaternion.Euler(0f, yaw, 0f));
        RealmProp p = go.GetComponent<RealmProp>();
        p.realm = realmIndex;
        p.slot = slot;
        // These are set before Spawn so the first serialization already carries them.
        p.state = state;
        NetworkServer.Spawn(go);
        return p;
    }
}
