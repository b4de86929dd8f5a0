/*
 * Seeds a System.Random from the rounded, scaled world position at Start, so a building at the
 * same spot always gets the same yaw, scale, model and tint. The draws follow a fixed order (yaw,
 * scale, tint, then model), and reordering them would change every building's look.
 */
using UnityEngine;

namespace Fortress.Buildings
{
/// <summary>
/// Детерминированное разнообразие постройки.
/// Поворот, масштаб, альтернативная модель и лёгкий сдвиг оттенка вычисляются
/// из мировой позиции.
/// </summary>

public class BuildingVariant : MonoBehaviour
{
    [SerializeField]
    private float maxYawDegrees = 7f;

    [SerializeField]
    private float maxScaleOffset = .04f;

    [SerializeField]
    private float maxTintOffset = .05f;

    [Tooltip("Что подкрашивать. Пусто — все рендереры постройки.")]
    [SerializeField]
    private Transform tintRoot;

    [Tooltip("Узел с альтернативными моделями: включается ровно одна из них.")]
    [SerializeField]
    private Transform variantsRoot;

    private void Start()
    {
        Vector3 p = transform.position;
        System.Random rng = new System.Random(Mathf.RoundToInt(p.x * 73856093f) ^ Mathf.RoundToInt(p.y * 19349663f) ^ Mathf.RoundToInt(p.z * 83492791f));
        // Each draw maps NextDouble to [-1, 1) and scales it, so yaw stays within ±maxYawDegrees.
        // It is added to the current yaw while X and Z rotation are reset to zero.
        float yaw = (float)(rng.NextDouble() * 2d - 1d) * maxYawDegrees;
        float scale = 1f + (float)(rng.NextDouble() * 2d - 1d) * maxScaleOffset;
        float tint = 1f + (float)(rng.NextDouble() * 2d - 1d) * maxTintOffset;
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + yaw, 0f);
        transform.localScale *= scale;
        PickVariant(rng);
        ApplyTint(tint);
    }

    private void PickVariant(System.Random source)
    {
        if (variantsRoot == null || variantsRoot.childCount == 0) return;
        int chosen = source.Next(0, variantsRoot.childCount);
        for (int i = 0; i < variantsRoot.childCount; i++)
        {
            variantsRoot.GetChild(i).gameObject.SetActive(i == chosen);
        }
    }

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    private void ApplyTint(float tint)
    {
        if (Mathf.Approximately(tint, 1f)) return;
        Transform root = tintRoot != null ? tintRoot : transform;
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        // Inactive children are included, so unchosen variant models are tinted too; disabled
        // renderers are skipped.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.enabled) continue;
            r.GetPropertyBlock(block);
            // A renderer with no overrides, or an all-zero _BaseColor, is treated as white, and a
            // non-positive alpha becomes 1. The scaled channels are clamped to 0..1.
            Color cur = block.isEmpty ? Color.white : block.GetColor(BaseColorId);
            if (cur == default) cur = Color.white;
            block.SetColor(BaseColorId, new Color(Mathf.Clamp01(cur.r * tint), Mathf.Clamp01(cur.g * tint), Mathf.Clamp01(cur.b * tint), cur.a <= 0 ? 1f : cur.a));
            r.SetPropertyBlock(block);
        }
    }
}
}
