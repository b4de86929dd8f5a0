/*
 * Keeps a static list of registered buildings, ignoring nulls and duplicates, and raises Changed
 * only when the list actually changes. NotifyChanged announces a state change in an existing
 * building, as CannonWreck does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fortress.Buildings
{
public static class BuildingRegistry
{
    private static readonly List<Building> buildings = new List<Building>();

    public static IReadOnlyList<Building> Buildings => buildings;

    public static event Action Changed;

    public static void NotifyChanged()
    {
        Changed?.Invoke();
    }

    public static void Register(Building building)
    {
        if (building == null || buildings.Contains(building))
        {
            return;
        }

        buildings.Add(building);
        Changed?.Invoke();
    }

    public static void Unregister(Building building)
    {
        if (buildings.Remove(building))
        {
            Changed?.Invoke();
        }
    }
}
}
