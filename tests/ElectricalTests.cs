using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using MilaLio;
using MilaLioSolo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The electrical status (007) as the chain loader starts it, on a solo climb. Each test class starts
// the game in its constructor, so the plug-ins' assemblies resolve before a test method is compiled.
public class ElectricalTests
{
    readonly Character me;
    public ElectricalTests() { me = Electrical.Solo(); }
    static ElectricalModel Model => ElectricalTrial.Instance.Model;

    [Fact]
    public void ChargeDecaysAndLocksComeAtChargeDependentIntervalsEndingByTimer()
    {
        ElectricalTrial.AddCharge(me, .5f);
        float start = Time.time, first = Electrical.UntilLocked(15);
        Assert.InRange(first - start, 11.05f, 11.25f);
        Assert.Contains("stiffness: version=1.0.0 charge=0.48", Electrical.Log);
        Electrical.Run(1.05f);
        Assert.False(Model.Locked);
        Assert.Contains("lock-ended: version=1.0.0 reason=timer elapsedGame=1.0", Electrical.Log);
        ElectricalTrial.AddCharge(me, .6f);
        Assert.Equal(1f, Model.Charge);
        // The phase gathered during the lock (1/11 s) carries on at full charge's 2.04 s interval.
        float second = Electrical.UntilLocked(5);
        Assert.InRange(second - first, 2.85f, 3f);
        Assert.Equal(2, Model.EventCount);
        Assert.InRange(Model.Charge, .9979f, .9983f);
    }

    [Fact]
    public void LocksEndForTheirReasonsAndImmunityHoldsThemOff()
    {
        ElectricalTrial.AddCharge(me, 1f);
        Electrical.UntilLocked(3);
        me.data.fullyConscious = false;
        Electrical.Run(.05f);
        Assert.Contains("reason=not-conscious", Electrical.Log);
        me.data.fullyConscious = true;
        Electrical.UntilLocked(3);
        ElectricalTrial.GrantStiffnessImmunity(me, 3f);
        Assert.False(Model.Locked);
        Assert.Contains("reason=stiffness-immunity", Electrical.Log);
        Electrical.Run(2.5f);
        Assert.False(Model.Locked);
        Assert.InRange(ElectricalTrial.StiffnessImmunityRemaining, .4, .6);
        Electrical.UntilLocked(3);
        me.data.dead = true;
        Electrical.Run(.05f);
        Assert.Contains("reason=death", Electrical.Log);
        Assert.Equal(0f, Model.Charge);
    }

    [Fact]
    public void WhileStiffActionsAreCancelledGatedAndTheRagdollJolted()
    {
        Item item = me.data.currentItem;
        CharacterMovement movement = me.GetComponent<CharacterMovement>();
        me.data.isClimbing = me.data.isSprinting = me.refs.items.placingClimbingSpike = true;
        me.data.climbNormal = new Vector3(0, .3f, 1);
        item.StartUsePrimary();
        ElectricalTrial.AddCharge(me, 1f);
        Electrical.UntilLocked(3);
        Assert.False(me.data.isClimbing || me.data.isSprinting || me.refs.items.placingClimbingSpike || item.isUsingPrimary);
        Assert.All(me.refs.ragdoll.partList, p => Assert.Equal(new Vector3(0, 5, 2.5f), p.Rig.linearVelocity));
        Assert.True(ElectricalTrial.IsLocked(me));
        me.input.movementInput = Vector2.one; me.input.jumpWasPressed = me.input.pauseWasPressed = true; me.input.slotPressed = 2;
        me.input.Sample(true);
        Assert.True(me.input.movementInput == Vector2.zero && !me.input.jumpWasPressed && me.input.pauseWasPressed);
        movement.TryToJump();
        item.StartUsePrimary();
        Assert.False(me.refs.climbing.CanClimb() || me.input.SelectSlotWasPressed(2) || item.isUsingPrimary);
        Assert.Equal(0f, movement.GetMovementForce());
        Assert.True(me.refs.ragdoll.partList[0].Rig.linearVelocity == new Vector3(0, 5, 2.5f));
        Electrical.Run(1.05f);
        Assert.Contains("reason=timer elapsedGame=1.0", Electrical.Log);
        Assert.Contains("movementGates=1 maskedMoveSamples=1", Electrical.Log);
        movement.TryToJump();
        item.StartUsePrimary();
        Assert.True(me.refs.climbing.CanClimb() && me.input.SelectSlotWasPressed(2) && item.isUsingPrimary);
        Assert.Equal(10f, movement.GetMovementForce());
        Assert.True(me.refs.ragdoll.partList[0].Rig.linearVelocity == new Vector3(0, 11, 2.5f));
    }

    [Fact]
    public void BarSegmentShowsChargeInStatusSumAndIsLeftOutOfThePrettyPrint()
    {
        StaminaBar bar = GUIManager.instance.bar;
        Electrical.Run(1.1f);
        BarAffliction segment = bar.afflictions.Last();
        Assert.Single(bar.afflictions, a => (int)a.afflictionType == ElectricalTrial.BarStatusId);
        Assert.True(segment.name == "PF_ElectricalStatus" && !segment.gameObject.activeSelf && segment.GetComponent<StiffnessBadge>());
        Assert.True(segment.icon.transform.parent == segment.transform && segment.icon.sprite.texture.name == "PF_ElectricBolt");
        CharacterAfflictions status = me.refs.afflictions;
        status.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, .2f);
        ElectricalTrial.AddCharge(me, .5f);
        Electrical.Run(.2f);
        Assert.True(segment.gameObject.activeSelf);
        Assert.Equal(.5f, segment.size, 3);
        Assert.Equal(.5f, status.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)ElectricalTrial.BarStatusId), 3);
        Assert.Equal(.7f, status.statusSum, 3);
        Assert.InRange(me.data.currentStamina, .29f, .31f);
        Assert.All(segment.GetComponentsInChildren<Image>(), i => Assert.True(i.color == new Color(.30f, .90f, .82f, 1f)));
        int filtered = ElectricalBarCompatibility.FilteredReads;
        Assert.Equal("Injury |Poison ##|", status.PrettyPrintStaminaBar(status.currentStatuses, 10, true));
        Assert.Equal(filtered + 2, ElectricalBarCompatibility.FilteredReads);
        status.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 1f);
        status.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 1f);
        Assert.Equal(2f, status.statusSum);
    }

    [Fact]
    public void PublicCallsAddTakeAndRefuseChargeAsOtherPartsUseThem()
    {
        Assert.Equal(.001f, ElectricalTrial.NaturalDecayRate);
        Assert.True(ElectricalTrial.CanReceive(me));
        Assert.Equal(.9f, ElectricalTrial.AddCharge(me, .9f));
        Assert.Equal(.1f, ElectricalTrial.AddCharge(me, .3f), 4);
        Assert.Equal(0f, ElectricalTrial.AddCharge(me, 1.5f));
        Assert.Equal(.4f, ElectricalTrial.TakeCharge(me, .4f));
        Assert.Equal(.6f, ElectricalTrial.ChargeFor(me), 4);
        Assert.Equal(.6f, ElectricalTrial.TakeCharge(me, 1f), 4);
        Assert.Equal(0f, Model.Charge);
        me.data.dead = true;
        Assert.False(ElectricalTrial.CanReceive(me));
        Assert.Equal(0f, ElectricalTrial.AddCharge(me, .5f));
    }

    [Fact]
    public void StartupFailureIsReportedTo011AndARunWritesTheDiagnosticFiles()
    {
        string folder = Path.Combine(Session.Root, "AppData", "MilaLioElectricalTrial");
        Session.Diagnosed(() =>
        {
            Session.Start(root => File.WriteAllText(Session.PluginFile(root, "MilaLioElectrical", "MilaLioElectrical.settings.json"), "{\"chargeCap\":0}"));
            Assert.Equal("Mivanix electrical effects", SharedWorld.StartupFailure);
            Assert.Equal("Mivanix Electrical Status", SharedWorld.UnhealthyModule());
            Assert.Contains("Invalid electrical trial rates/cap.", Electrical.Log);
            Assert.Contains("\"failed\": true", File.ReadAllText(Path.Combine(folder, "trial-state.json")));
            Character c = Electrical.Solo();
            ElectricalTrial.AddCharge(c, 1f);
            Electrical.UntilLocked(3);
            Electrical.Run(1.05f);
            string[] events = File.ReadAllLines(Path.Combine(folder, "events.tsv")).Select(l => l.Split('\t')[1]).ToArray();
            Assert.Equal(new[] { "started", "bar-created", "stiffness", "lock-ended" }, events);
            Assert.Contains("\"charge\": 0.99", File.ReadAllText(Path.Combine(folder, "electrical-last-active.json")));
        });
    }
}

// The electrical status in an online room where this client is master and the test plays a second
// player (actor 2) with a character of its own.
public class ElectricalRoomTests
{
    readonly Character me;
    readonly string protocol;
    public ElectricalRoomTests() { me = Electrical.Online(); protocol = Mine("PF_ETrial") as string; }
    static ElectricalModel Model => ElectricalTrial.Instance.Model;
    static object Mine(string key) => PhotonNetwork.LocalPlayer.CustomProperties[key];
    static void Advertise(Player p, string protocol, float charge, int view) =>
        p.SetCustomProperties(new Hashtable { { "PF_ETrial", protocol }, { "PF_ECharge", charge }, { "PF_EView", view } });
    Character Other(out Player p, Vector3 offset)
    {
        p = PhotonHost.AddRemotePlayer(2, "Remote");
        return Body.Peer(me.transform.position + offset, 2);
    }

    [Fact]
    public void EveryPlayerMustAdvertiseTheProtocolAndPlayersReadEachOthersChargeViewAndStiffness()
    {
        Assert.StartsWith("0.4.2:", protocol);
        ElectricalTrial.AddCharge(me, 1f);
        Assert.True(Mine("PF_ECharge") is float q && q == 1f && (int)Mine("PF_EView") == me.photonView.ViewID);
        Character other = Other(out Player p, new Vector3(5, 0, 0));
        Electrical.Run(.05f);
        Assert.Equal(0f, Model.Charge);
        Advertise(p, protocol, .7f, other.photonView.ViewID);
        Electrical.Run(.05f);
        Assert.True(ElectricalTrial.CanReceive(other));
        Assert.Equal(.7f, ElectricalTrial.ChargeFor(other));
        Assert.Equal(1f, ElectricalTrial.AddCharge(me, 1f));
        Electrical.UntilLocked(3);
        Assert.True(Mine("TF_EStiff") is object[] stiff && stiff[0] as string == protocol && (int)stiff[1] == me.photonView.ViewID
            && (int)stiff[2] == 1 && (double)stiff[3] > PhotonNetwork.Time + .9);
        Advertise(p, protocol, .7f, other.photonView.ViewID + 1);
        Assert.False(ElectricalTrial.CanReceive(other));
        Assert.Equal(0f, ElectricalTrial.ChargeFor(other));
        Advertise(p, "0.4.2:000000000000", .7f, other.photonView.ViewID);
        Electrical.Run(.05f);
        Assert.True(Model.Charge == 0 && !Model.Locked && (double)((object[])Mine("TF_EStiff"))[3] == 0);
        Assert.Contains("reason=room-incompatible", Electrical.Log);
        PhotonHost.RemovePlayer(p, inactive: true);
        Electrical.Run(.05f);
        Assert.Equal(.5f, ElectricalTrial.AddCharge(me, .5f));
    }

    [Fact]
    public void AreaDosesArriveAsSharedChargeMessagesOncePerSourceAndCycle()
    {
        int view = me.photonView.ViewID;
        SharedWorld.Charge("grass:patch-1", view, .2f, 0, 1);
        Electrical.Run(.05f);
        Assert.Equal(.2f, Model.Charge, 3);
        Assert.Contains("area-dose: epoch=" + SharedWorld.Epoch + " source=grass:patch-1 cycle=1 view=" + view + " offered=0.2000 used=0.2000", Electrical.Log);
        SharedWorld.Charge("grass:patch-1", view, .2f, 0, 1);
        SharedWorld.Charge("rain:cloud", view, .2f);
        SharedWorld.Charge("grass:patch-2", view, .3f);
        SharedWorld.Charge("grass:patch-3", view + 1, .2f);
        SharedWorld.Charge("swarm:bees", view, .25f, .5f, 4);
        Electrical.Run(.25f);
        Assert.Equal(.2f, Model.Charge, 3);
        Electrical.Run(.3f);
        Assert.InRange(Model.Charge, .449f, .45f);
    }

    [Fact]
    public void SparksRibbonStiffPlayersAndAnAuraMarksChargedRemotePlayers()
    {
        Character other = Other(out Player p, new Vector3(5, 0, 0));
        Advertise(p, protocol, .6f, other.photonView.ViewID);
        ElectricalTrial.AddCharge(me, 1f);
        Electrical.UntilLocked(3);
        Electrical.Run(.05f);
        StiffSparkRibbon[] Arcs(string node) => UnityEngine.Object.FindObjectsByType<StiffSparkRibbon>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(r => r.transform.parent.name == node).ToArray();
        StiffSparkRibbon[] sparks = Arcs("Mivanix_StiffSparks_" + me.photonView.ViewID);
        Assert.Equal(6, sparks.Length);
        Assert.All(sparks, s => Assert.True(s.widthMultiplier == .012f && s.GetComponent<MeshFilter>().sharedMesh.vertices.Length == 20
            && s.GetComponent<MeshRenderer>().sharedMaterial.name == "Mivanix_StiffSparks_Private"));
        Assert.Equal(10, Arcs("Mivanix_ChargedPlayer_" + other.photonView.ViewID).Length);
        Assert.Empty(Arcs("Mivanix_ChargedPlayer_" + me.photonView.ViewID));
        p.SetCustomProperties(new Hashtable { { "TF_EStiff", new object[] { protocol, other.photonView.ViewID, 1, PhotonNetwork.Time + 1 } }, { "PF_ECharge", .2f } });
        Electrical.Run(1.05f);
        Assert.Empty(Arcs("Mivanix_StiffSparks_" + me.photonView.ViewID));
        Assert.Empty(Arcs("Mivanix_ChargedPlayer_" + other.photonView.ViewID));
        Assert.All(Arcs("Mivanix_StiffSparks_" + other.photonView.ViewID), s => Assert.Equal(.045f, s.widthMultiplier));
    }

    [Fact]
    public void ChargedPlayersInContactBurstThroughClaimAcknowledgementCommitAndLaunch()
    {
        Character other = Other(out Player p, new Vector3(.4f, 0, 0));
        int mine = me.photonView.ViewID, theirs = other.photonView.ViewID;
        Advertise(p, protocol, .6f, theirs);
        ElectricalTrial.AddCharge(me, .5f);
        Electrical.Run(1.1f);
        StaticBurstLedger Ledger() => JsonUtility.FromJson<StaticBurstLedger>(PhotonNetwork.CurrentRoom.CustomProperties["TF_StaticBursts2"] as string);
        StaticBurstEvent claim = Ledger().records.Single();
        Assert.True(claim.a == mine && claim.b == theirs && claim.actorB == 2 && claim.phase == 0 && claim.qa > .498f && claim.qb == .6f);
        Assert.Equal(0f, Model.Charge);
        Assert.Equal(claim.qa / 3, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3);
        Assert.Contains("static-burst-consume: token=" + claim.token, Electrical.Log);
        object[] Ack(int view, bool launched) => new object[] { "TF_StaticAck3", protocol, SharedWorld.Epoch, view, 2, claim.token, .6f, launched };
        PhotonHost.Deliver(2, 181, Ack(mine, false));
        Electrical.Run(.1f);
        Assert.Equal(0, Ledger().records.Single().phase);
        PhotonHost.Deliver(2, 181, Ack(theirs, false));
        Electrical.Run(.1f);
        StaticBurstEvent committed = Ledger().records.Single();
        Assert.True(committed.phase == 1 && committed.qb == .6f);
        Assert.Contains("static-burst-launch: token=" + claim.token, Electrical.Log);
        Assert.Equal(1f, me.data.fallSeconds);
        Vector3 push = me.refs.ragdoll.partList[0].Rig.linearVelocity;
        Assert.True(push.x < 0 && push.y > 0 && Mathf.Abs(push.magnitude - StaticBurstRules.Force(.6f) * Time.fixedDeltaTime) < .01f);
        Assert.Single(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None), t => t.name == "Mivanix_StaticBurst");
        PhotonHost.Deliver(2, 181, Ack(theirs, true));
        Electrical.Run(.1f);
        Assert.Empty(Ledger().records);
    }
}
