/*
 * Runs a placeable control that players use to operate linked doors. Interact reads modifier keys
 * and either sends one of three requests through SwitchRpc or starts link mode; it changes no door
 * state itself. The visual side reads only ZDOs. Update re-reads them every 0.1 seconds into
 * targetActive or a pulse deadline, and every frame eases the Actuator toward the active or
 * released pose. Awake snaps the actuator straight to its pose, so a freshly loaded switch does
 * not animate from its authored position.
 */
using UnityEngine;

namespace DoorSwitch;

// A networked control which can drive multiple Door components across clients.
public sealed class DoorSwitchController : MonoBehaviour, Hoverable, Interactable
{
    private const float StatePollInterval = 0.1f;
    /// <summary>
    /// Local units per second, so an actuator 0.2 units from its goal reaches it in 0.25 seconds.
    /// </summary>
    private const float PositionAnimationSpeed = 0.8f;
    /// <summary>
    /// Degrees per second, so a 60 degree throw takes 0.25 seconds.
    /// </summary>
    private const float RotationAnimationSpeed = 240f;

    public float PulseDuration = 0.55f;

    public string PieceNameToken;
    public Transform Actuator;
    public Vector3 ReleasedPosition;
    public Vector3 ActivePosition;
    public Vector3 ReleasedRotation;
    public Vector3 ActiveRotation;
    public bool PulseOnActivation;
    private ZNetView networkView;
    private bool targetActive;
    private float nextStatePoll;
    private int lastActivation;
    private bool activationInitialized;
    private float pulseUntil;

    private void Awake()
    {
        networkView = GetComponent<ZNetView>();
        RefreshVisualState();
        ApplyVisualState(true);
    }
    private void Update()
    {
        if (networkView == null || !networkView.IsValid()) return;
        if (Time.time >= nextStatePoll)
        {
            nextStatePoll = Time.time + StatePollInterval;
            RefreshVisualState();
        }
        ApplyVisualState(false);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || networkView == null || !networkView.IsValid()) return false;
        // A player without access still gets true, so the use counts as handled while nothing is
        // requested.
        if (!PrivateArea.CheckAccess(transform.position)) return true;

        // The alt argument counts the same as a held Shift key. Shift with Alt clears all links,
        // Shift alone starts or cancels link mode, Alt alone cycles the mode, and no modifier
        // activates.
        bool shiftDown = alt || ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
        bool altDown = ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
        ZDOID id = networkView.GetZDO().m_uid;
        if (shiftDown && altDown)
        {
            SwitchRpc.RequestClearLinks(id);
        }
        else if (shiftDown)
        {
            LinkingSession.BeginOrCancel(id);
        }
        else if (altDown)
        {
            SwitchRpc.RequestCycleMode(id);
        }
        else
        {
            SwitchRpc.RequestActivate(id);
        }

        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(PieceNameToken);
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        if (networkView == null || !networkView.IsValid()) return GetHoverName();
        ZDO zdo = networkView.GetZDO();
        // LinkCount counts stored entries, including ones whose target is not loaded, so the
        // number shown can exceed what ReadLinks resolves.
        int count = SwitchData.LinkCount(zdo);
        string mode = SwitchData.GetModeName(SwitchData.ReadMode(zdo));
        string hover = GetHoverName() + string.Format(" ({0}, {1} linked)\n", mode, count) +
            "[<color=yellow><b>$KEY_Use</b></color>] Activate\n" +
            "[<color=yellow><b>Shift + $KEY_Use</b></color>] Link  [<color=yellow><b>Alt + $KEY_Use</b></color>] Mode";
        if (SwitchData.HasLegacyLinks(zdo)) hover += "\nOld links: relink required after update";
        return Localization.instance.Localize(hover);
    }

    private void RefreshVisualState()
    {
        ZDO zdo = networkView != null && networkView.IsValid() ? networkView.GetZDO() : null;
        if (zdo == null)
        {
            targetActive = false;
            return;
        }

        if (PulseOnActivation)
        {
            int activation = zdo.GetInt(SwitchData.ActivationKey, 0);
            // The first read only records the counter, so a switch that loads with a nonzero count
            // does not pulse. Each later change restarts a window of PulseDuration, 0.55 seconds
            // by default.
            if (activationInitialized && activation != lastActivation) pulseUntil = Time.time + PulseDuration;
            lastActivation = activation;
            activationInitialized = true;
        }

        System.Collections.Generic.List<ZDOID> links = SwitchData.ReadLinks(zdo);
        // ReadLinks drops links whose target is not loaded, so "no links" is judged on the stored
        // entries; otherwise unloaded targets would never reach the last-state fallback below.
        if (SwitchData.LinkCount(zdo) == 0)
        {
            targetActive = false;
            return;
        }

        // One loaded target with a nonzero state is enough to show active. When none of the linked
        // targets is loaded, the stored last state is used instead.
        bool resolved = false;
        bool anyActive = false;
        foreach (ZDOID id in links)
        {
            ZDO target = ZDOMan.instance?.GetZDO(id);
            if (target == null) continue;
            resolved = true;
            if (target.GetInt(ZDOVars.s_state, 0) != 0)
            {
                anyActive = true;
                break;
            }
        }
        targetActive = resolved ? anyActive : zdo.GetBool(SwitchData.LastStateKey, false);
    }

    private void ApplyVisualState(bool immediate)
    {
        if (Actuator == null) return;
        // Pulse switches ignore door state and show active only during the pulse window.
        bool active = PulseOnActivation ? Time.time < pulseUntil : targetActive;
        Vector3 targetPosition = active ? ActivePosition : ReleasedPosition;
        Quaternion targetRotation = Quaternion.Euler(active ? ActiveRotation : ReleasedRotation);
        if (immediate)
        {
            Actuator.localPosition = targetPosition;
            Actuator.localRotation = targetRotation;
            return;
        }

        // MoveTowards and RotateTowards cap each frame's step, so the actuator stops exactly on
        // its target without overshooting.
        Actuator.localPosition = Vector3.MoveTowards(
            Actuator.localPosition, targetPosition, PositionAnimationSpeed * Time.deltaTime);
        Actuator.localRotation = Quaternion.RotateTowards(
            Actuator.localRotation, targetRotation, RotationAnimationSpeed * Time.deltaTime);
    }
}
