/*
 * Turns a tower into a smoking wreck and back. Break attaches or reuses this component, zeroes
 * health, disables the Tower and weapon animator and tilts the head. TryRepair undoes this in
 * exchange for scrap. Both announce the change through BuildingRegistry.NotifyChanged. While
 * broken, Update draws six smoke puffs each frame from one shared mesh, without creating objects.
 */
using Fortress.Core;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.Buildings
{
/// <summary>
/// Сломанная башня: дымит и ждёт ремонта.
/// </summary>
public sealed class CannonWreck : MonoBehaviour
{
    public bool IsBroken { get; private set; }

    /// <summary>
    /// Costs 25 at level 1 plus 15 per extra level, so level 3 costs 55.
    /// </summary>
    public int RepairCost => 25 + 15 * (GetComponent<VoxelBuilding>().Level - 1);

    public static CannonWreck Break(Building building)
    {
        CannonWreck wreck = building.GetComponent<CannonWreck>();
        if (wreck == null)
        {
            wreck = building.gameObject.AddComponent<CannonWreck>();
        }
        wreck.SetBroken();
        return wreck;
    }

    private Tower tower;
    private Transform head;
    private Quaternion headRotation;
    private WaveManager waves;
    private RunEconomy economy;
    private Building building;

    private void SetBroken()
    {
        // Breaking twice does nothing. References are cached here because CanRepair and TryRepair
        // rely on them.
        if (IsBroken) return;
        building = GetComponent<Building>();
        tower = GetComponent<Tower>();
        waves = FindFirstObjectByType<WaveManager>();
        economy = FindFirstObjectByType<RunEconomy>();
        IsBroken = true;
        building.Health.RestoreCheckpoint(0f);
        if (tower != null) tower.enabled = false;

        VoxelWeaponAnimator visual = GetComponentInChildren<VoxelWeaponAnimator>();
        if (visual != null) visual.enabled = false;
        head = transform.Find("Voxel Visual/Head");
        if (head != null)
        {
            // Only the head's yaw is kept as the rest pose, and TryRepair restores it.
            headRotation = Quaternion.Euler(0f, head.localEulerAngles.y, 0f);
            // Ствол покосило, а не потеряли.
            head.localRotation = headRotation * Quaternion.Euler(0f, 0f, 22f);
        }
        // The smoke mesh and material are static: the first wreck builds them and every wreck
        // shares them.
        if (smokeMesh == null)
        {
            VoxelMesh smoke = new VoxelMesh(1f);
            smoke.Set(0, 0, 0, new Color(.27f, .31f, .34f));
            smokeMesh = smoke.Bake("Shared wreck smoke");
            smokeMaterial = VoxelPalette.Material;
        }
        BuildingRegistry.NotifyChanged();
    }

    // Ремонт только на этапе подготовки, когда бой не идёт.
    // Так стоимость не оказывается «бесконечным лекарством» во время волны.
    public bool CanRepair => IsBroken && waves != null && waves.Phase == WavePhase.Preparing
        && GameManager.Instance != null && (GameManager.Instance.State == GameState.Running || GameManager.Instance.State == GameState.Paused);

    public bool TryRepair()
    {
        // TrySpend comes last, so scrap is charged only after the phase, state and economy checks
        // pass.
        if (!CanRepair || economy == null || !economy.TrySpend(RepairCost)) return false;
        IsBroken = false;
        building.Health.ResetHealth(building.Health.MaxHealth);
        if (head != null) head.localRotation = headRotation;
        if (tower != null) tower.enabled = true;
        VoxelWeaponAnimator visual = GetComponentInChildren<VoxelWeaponAnimator>();
        if (visual != null) visual.enabled = true;
        BuildingRegistry.NotifyChanged();
        return true;
    }

    private static Mesh smokeMesh;
    private static Material smokeMaterial;

    private void Update()
    {
        if (!IsBroken || smokeMesh == null) return;
        for (int i = 0; i < 6; i++)
        {
            // Offsetting each puff by i/6 spreads the six evenly over one cycle. The sine grows
            // each puff from zero size and shrinks it back while it rises from 1.1 to 2.9 units
            // above the tower.
            float phase = Mathf.Repeat(Time.time * .38f + i / 6f, 1f);
            float scale = (.13f + phase * .25f) * Mathf.Sin(phase * Mathf.PI);
            Vector3 position = transform.position + new Vector3(Mathf.Sin(i * 2.1f + phase * 3f) * phase * .35f, 1.1f + phase * 1.8f, Mathf.Cos(i * 1.7f) * phase * .25f);
            Graphics.DrawMesh(smokeMesh, Matrix4x4.TRS(position, Quaternion.Euler(0f, i * 37f, phase * 20f), Vector3.one * scale), smokeMaterial, gameObject.layer);
        }
    }
}
}
