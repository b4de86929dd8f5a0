/*
 * Builds a voxel weapon model on a turret head and animates its two moving parts after each shot.
 * Attach asks VoxelWeaponModels.Build for a rig, records the rest local pose of the barrel and of
 * the optional mechanism, and leaves the component disabled. Fire sets energy to 1 and enables it.
 * Tick then decays energy, advances a shared spin angle and reapplies a pose offset from the
 * stored rest pose, disabling the component again once energy reaches zero. Build draws hull,
 * moving assembly and mechanism meshes from box primitives chosen by the clamped weapon id, hides
 * the head's cube renderer and returns the parts with their motion styles.
 */
using Fortress.Core;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Moves only the barrel and mechanism pieces; the hull stays static.</summary>
    public sealed class VoxelWeaponAnimator : MonoBehaviour
    {
        /// <summary>
        /// The rest pose is captured once in Attach. Pose always starts from these values, so
        /// offsets never accumulate across frames.
        /// </summary>
        private Transform barrel, mechanism;
        private Vector3 barrelPosition, mechanismPosition;
        private Quaternion barrelRotation, mechanismRotation;
        private Vector3 barrelScale, mechanismScale;
        private VoxelWeaponModels.Motion barrelMotion, mechanismMotion;
        /// <summary>
        /// Set to 1 by Fire, then falls linearly to 0 in Tick.
        /// </summary>
        private float energy;
        private float shotTime;
        /// <summary>
        /// Degrees in [0, 360). Fire does not reset it, so rotors and coils resume from the angle
        /// where the last shot left them.
        /// </summary>
        private float spin;

        public int WeaponId { get; private set; }
        /// <summary>0..1 remaining mechanical amplitude of the last shot.</summary>
        public float ShotEnergy { get { return energy; } }
        /// <summary>
        /// Build always returns a barrel, so 2 means a mechanism exists as well.
        /// </summary>
        public int AnimatedPartCount { get { return mechanism != null ? 2 : barrel != null ? 1 : 0; } }

        public static VoxelWeaponAnimator Attach(Transform head, int weaponId, CannonElement element)
        {
            if (head == null) return null;
            VoxelWeaponAnimator existing = head.GetComponent<VoxelWeaponAnimator>();
            // An existing animator is returned unchanged. The weaponId and element of this call
            // are then ignored, so a head keeps the rig it was first given.
            if (existing != null) return existing;
            VoxelWeaponModels.Rig rig = VoxelWeaponModels.Build(head, Mathf.Clamp(weaponId, 0, 16), element);
            VoxelWeaponAnimator animator = head.gameObject.AddComponent<VoxelWeaponAnimator>();
            animator.WeaponId = Mathf.Clamp(weaponId, 0, 16);
            animator.barrel = rig.Barrel; animator.mechanism = rig.Mechanism;
            animator.barrelMotion = rig.BarrelMotion; animator.mechanismMotion = rig.MechanismMotion;
            animator.barrelPosition = rig.Barrel.localPosition; animator.barrelRotation = rig.Barrel.localRotation; animator.barrelScale = rig.Barrel.localScale;
            if (rig.Mechanism != null)
            {
                animator.mechanismPosition = rig.Mechanism.localPosition; animator.mechanismRotation = rig.Mechanism.localRotation; animator.mechanismScale = rig.Mechanism.localScale;
            }
            // Disabled so Update costs nothing until Fire switches it on.
            animator.enabled = false;
            return animator;
        }

        public void Fire()
        {
            // Applying the pose right away shows the full-energy offset on the same frame as the
            // shot.
            energy = 1f; shotTime = 0f; enabled = true; ApplyPose();
        }

        private void Update()
        {
            GameManager manager = GameManager.Instance;
            // Animation pauses only while a GameManager exists and is not running. With no manager
            // present, it always ticks.
            if (manager != null && !manager.IsRunning) return;
            Tick(Time.deltaTime);
        }

        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0 || barrel == null || energy <= 0) return;
            shotTime += deltaTime;
            // Weapon 5 decays at 1.35 per second and settles in about 0.74 s. Every other id
            // decays at 2.7 per second, about 0.37 s.
            energy = Mathf.Max(0f, energy - deltaTime * (WeaponId == 5 ? 1.35f : 2.7f));
            // Spin speed scales with the remaining energy. Weapon 5 starts at 1100 degrees per
            // second, others at 420.
            spin = Mathf.Repeat(spin + deltaTime * energy * (WeaponId == 5 ? 1100f : 420f), 360f);
            ApplyPose();
            // The last pose is applied at energy 0, which zeroes every offset. Rotor and Coil
            // parts keep their spin angle.
            if (energy <= 0f) enabled = false;
        }

        private void ApplyPose()
        {
            if (barrel == null) return;
            Pose(barrel, barrelMotion, barrelPosition, barrelRotation, barrelScale, 1f);
            if (mechanism != null) Pose(mechanism, mechanismMotion, mechanismPosition, mechanismRotation, mechanismScale, -1f);
        }

        private void Pose(Transform part, VoxelWeaponModels.Motion motion, Vector3 position, Quaternion rotation, Vector3 scale, float side)
        {
            // Squaring makes offsets fade faster than energy. At energy 0.5, a Recoil barrel sits
            // back 0.22 × 0.25 = 0.055.
            float shot = energy * energy;
            // Oscillates at 25 rad/s, about 4 Hz, and shrinks with energy.
            float wave = Mathf.Sin(shotTime * 25f) * energy;
            switch (motion)
            {
                // Multiplying by the rest rotation pushes the part back along its own axis, which
                // tilts with the angled mortar and slider barrels.
                case VoxelWeaponModels.Motion.Recoil: position += rotation * Vector3.back * (0.22f * shot); break;
                // The mechanism passes side −1, so when both parts use Rotor or Coil they turn in
                // opposite directions.
                case VoxelWeaponModels.Motion.Rotor: rotation *= Quaternion.AngleAxis(spin * side, Vector3.forward); position.z -= 0.08f * shot; break;
                case VoxelWeaponModels.Motion.Pump: position.y += 0.23f * shot; break;
                case VoxelWeaponModels.Motion.Pulse: scale *= 1f + shot * 0.14f + wave * 0.035f; break;
                case VoxelWeaponModels.Motion.Coil: rotation *= Quaternion.AngleAxis(spin * side, Vector3.up); position.y += 0.08f * shot; break;
                case VoxelWeaponModels.Motion.Fan: rotation *= Quaternion.AngleAxis(wave * 12f, Vector3.up); break;
                // With side ±1, the barrel slides toward +x and the mechanism toward −x.
                case VoxelWeaponModels.Motion.Slide: position.x += side * 0.18f * shot; break;
            }
            part.localPosition = position; part.localRotation = rotation; part.localScale = scale;
        }
    }

    /// <summary>Pure data-driven voxel silhouettes. Ids outside 0..16 are clamped into that range.</summary>
    public static class VoxelWeaponModels
    {
        public enum Motion { Recoil, Rotor, Pump, Pulse, Coil, Fan, Slide }
        public struct Rig
        {
            public Transform Barrel, Mechanism;
            public Motion BarrelMotion, MechanismMotion;
        }

        /// <summary>
        /// Ids are not clamped here, so ids outside 0..16 fall to the default. For the straight
        /// tubes the z values equal the 0.16 barrel offset plus the length including the bore cap,
        /// in 0.16 cells. For id 0 that is 0.16 + 9 × 0.16 = 1.60, and for id 2 it is 0.16 + 10 ×
        /// 0.16 = 1.76.
        /// </summary>
        public static Vector3 MuzzlePosition(int weaponId)
        {
            switch (weaponId)
            {
                case 0: case 5: case 9: return new Vector3(0f, .64f, 1.60f);
                case 1: case 3: case 10: case 15: return new Vector3(0f, .64f, 1.44f);
                case 2: return new Vector3(0f, .64f, 1.76f);
                case 4: case 8: return new Vector3(0f, .64f, 1.28f);
                case 6: return new Vector3(0f, .64f, 1.92f);
                case 7: return new Vector3(0f, 1.45f, .45f);
                case 11: return new Vector3(0f, .72f, 1.44f);
                case 12: case 14: return new Vector3(0f, .64f, 1.12f);
                case 13: return new Vector3(0f, 1.34f, .62f);
                case 16: return new Vector3(0f, 1.44f, .16f);
                default: return new Vector3(0f, .64f, 1.44f);
            }
        }

        public static Rig Build(Transform head, int weaponId, CannonElement element)
        {
            int id = Mathf.Clamp(weaponId, 0, 16);
            Color dark = VoxelPalette.Dark, stone = VoxelPalette.Stone, trim = VoxelPalette.Trim;
            // Falls back to the trim colour when no balance data is loaded.
            Color elementColour = VoxelBalance.Current != null ? VoxelBalance.Current.Spec(element).color : trim;
            Color glow = Color.Lerp(elementColour, Color.white, .35f);
            glow.a = 2f; // marks emissive/additive flame, liquid, coil and lightning materials
            // All three meshes use 0.16 cells. Hull stays static, turret becomes the Barrel and
            // accents becomes the Mechanism.
            VoxelMesh hull = new VoxelMesh(.16f), turret = new VoxelMesh(.16f), accents = new VoxelMesh(.16f);
            // These defaults and the positions below apply unless a case overrides them.
            Rig rig = new Rig { BarrelMotion = Motion.Recoil, MechanismMotion = Motion.Pump };
            Vector3 barrelPosition = new Vector3(0f, .64f, .16f), mechanismPosition = new Vector3(0f, .64f, -.32f);
            Quaternion barrelRotation = Quaternion.identity;

            // Every id starts from the same base hull block with stone side walls and an
            // element-coloured strip.
            hull.Box(-4, 0, -3, 8, 3, 6, dark);
            hull.Box(-4, 0, -3, 1, 3, 5, stone);
            hull.Box(3, 0, -3, 1, 3, 5, stone);
            hull.Box(-3, 2, -4, 6, 1, 1, elementColour);
            switch (id)
            {
                case 0: // long basic rifle
                    Tube(turret, 0, 0, 0, 8, 2, stone, elementColour, dark); accents.Box(-2, -1, -2, 4, 2, 2, trim); break;
                case 1: // triple barrel
                    for (int k = -3; k <= 3; k += 3) Tube(turret, k, 0, 0, 7, 1, dark, glow, dark);
                    accents.Box(-2, 0, -2, 4, 3, 3, elementColour); accents.Box(-1, 3, -1, 2, 1, 2, glow); break;
                case 2: // pulse twins with taller accumulators
                    for (int x = -4; x <= 4; x += 8) { hull.Box(x - 1, 3, -2, 2, 5, 3, elementColour); hull.Box(x, 8, -1, 1, 2, 1, glow); }
                    Tube(turret, 0, 0, 0, 9, 1, stone, glow, dark); accents.Box(-1, 0, -1, 2, 3, 2, glow); rig.MechanismMotion = Motion.Pulse; break;
                case 3: // twin tanks + wide muzzle
                    Tanks(hull, elementColour, trim); Tube(turret, 0, 0, 0, 7, 1, dark, glow, dark); accents.Box(-1, -1, -1, 2, 4, 2, elementColour); accents.Box(-2, 3, -2, 4, 1, 4, trim); break;
                case 4: // fork prongs with a turning coil ring
                    Fork(hull, trim, glow); turret.Box(-1, -1, 0, 2, 2, 6, dark); turret.Box(-1, -1, 6, 2, 2, 1, glow); Ring(accents, 3, elementColour, glow);
                    mechanismPosition = new Vector3(0f, 1.30f, -.16f); rig.BarrelMotion = Motion.Pulse; rig.MechanismMotion = Motion.Coil; break;
                case 5: // hex ring of barrels around a centre barrel
                    // Mathf.RoundToInt rounds .5 to even. The six barrels therefore land at (2,0),
                    // (1,2), (−1,2), (−2,0), (−1,−2) and (1,−2), not on a perfect hexagon.
                    for (int i = 0; i < 6; i++) { int x = Mathf.RoundToInt(Mathf.Cos(i * Mathf.PI / 3f) * 2.5f), y = Mathf.RoundToInt(Mathf.Sin(i * Mathf.PI / 3f) * 2.5f); turret.Box(x, y, 0, 1, 1, 8, stone); turret.Box(x, y, 8, 1, 1, 1, glow); }
                    turret.Box(-1, -1, 0, 2, 2, 3, dark); accents.Box(-4, -1, -2, 2, 4, 4, trim); rig.BarrelMotion = Motion.Rotor; rig.MechanismMotion = Motion.Slide; break;
                case 6: // twin long rails
                    for (int x = -2; x <= 2; x += 4) { turret.Box(x, -1, -2, 1, 3, 13, stone); turret.Box(x, 0, 0, 1, 1, 10, glow); }
                    turret.Box(-2, -1, -2, 5, 2, 2, dark); accents.Box(-2, 0, -1, 4, 2, 3, elementColour); accents.Box(-2, 2, -1, 4, 1, 1, glow); rig.MechanismMotion = Motion.Slide; break;
                case 7: // angled mortar tube
                    Tube(turret, 0, 0, 0, 6, 3, stone, trim, dark); barrelRotation = Quaternion.Euler(-48f, 0, 0); barrelPosition = new Vector3(0, .62f, -.3f);
                    accents.Box(-4, -1, -1, 2, 3, 3, elementColour); break;
                case 8: // wide nozzle with a fanning sweep
                    turret.Box(-4, -1, 0, 8, 2, 5, dark); turret.Box(-4, -1, 5, 8, 2, 1, elementColour); for (int x = -3; x < 4; x += 2) turret.Box(x, 0, 6, 1, 1, 1, glow);
                    accents.Box(-3, 0, -3, 6, 3, 3, elementColour); accents.Box(-2, 3, -2, 4, 1, 1, trim); rig.BarrelMotion = Motion.Fan; break;
                case 9: // dual barrels over a generator block
                    Tube(turret, -3, 0, -1, 9, 2, dark, glow, dark); Tube(turret, 3, 0, -1, 9, 2, dark, glow, dark); accents.Box(-2, 1, -3, 4, 3, 4, stone); accents.Box(-1, 2, 1, 2, 1, 1, glow); break;
                case 10: // blade fan that sweeps and pulses
                    // Integer division sets blade length to 6 − |x|/2, giving 6 at the centre, 5
                    // at ±2 and 4 at ±4. Each glow tip sits at the blade's end.
                    for (int x = -4; x <= 4; x += 2) { turret.Box(x, -1, 0, 1, 3, 6 - Mathf.Abs(x) / 2, elementColour); turret.Box(x, 0, 6 - Mathf.Abs(x) / 2, 1, 1, 2, glow); }
                    turret.Box(-4, -1, -1, 9, 2, 2, stone); accents.Box(-1, 0, -1, 2, 3, 2, glow); rig.BarrelMotion = Motion.Fan; rig.MechanismMotion = Motion.Pulse; break;
                case 11: // core and side taps move independently
                    turret.Box(-2, -1, -2, 4, 6, 4, elementColour); turret.Box(-1, 5, -1, 2, 3, 2, glow); turret.Box(-1, -1, 2, 2, 2, 6, stone); turret.Box(-1, 0, 7, 2, 1, 1, glow);
                    accents.Box(-4, -1, -1, 2, 3, 2, elementColour); accents.Box(2, -1, -1, 2, 3, 2, elementColour); rig.BarrelMotion = Motion.Pump; rig.MechanismMotion = Motion.Pulse; break;
                case 12: // three barrels slide sideways as the weapon fires
                    Tanks(hull, elementColour, trim); for (int x = -4; x <= 4; x += 4) Tube(turret, x, 0, 0, 5, 1, stone, glow, dark);
                    turret.Box(-4, -1, 0, 9, 2, 1, dark); accents.Box(-3, 0, -1, 6, 1, 2, glow); rig.BarrelMotion = Motion.Slide; rig.MechanismMotion = Motion.Pump; break;
                case 13: // raised, angled slider between two rails
                    Tube(turret, 0, 0, 0, 5, 3, dark, elementColour, dark); turret.Box(-2, -2, 4, 4, 4, 2, elementColour); turret.Box(-1, -1, 6, 2, 2, 1, glow);
                    barrelRotation = Quaternion.Euler(-35f, 0, 0); barrelPosition = new Vector3(0f, .70f, -.30f); accents.Box(-4, -1, -2, 2, 4, 2, glow); accents.Box(2, -1, -2, 2, 4, 2, glow); rig.MechanismMotion = Motion.Pump; break;
                case 14: // twin exhaust towers with a turning ring
                    for (int x = -3; x <= 3; x += 6) { hull.Box(x, 3, -1, 1, 8, 1, trim); for (int y = 4; y <= 10; y += 3) hull.Box(x - 1, y, -2, 3, 1, 3, elementColour); }
                    turret.Box(-3, -1, 0, 6, 2, 1, glow); turret.Box(-1, -1, 1, 2, 2, 5, dark); Ring(accents, 2, trim, glow);
                    mechanismPosition = new Vector3(0f, 1.60f, -.16f); rig.BarrelMotion = Motion.Pulse; rig.MechanismMotion = Motion.Coil; break;
                case 15: // three mirrors around a central emitter
                    turret.Box(-1, -1, 0, 2, 2, 7, stone); turret.Box(-1, -1, 7, 2, 2, 1, glow);
                    // The three mirrors sit at (−3, −2), (2, −2) and (0, 2) in x and z.
                    for (int i = 0; i < 3; i++) { int x = i == 0 ? -3 : i == 1 ? 2 : 0, z = i == 2 ? 2 : -2; accents.Box(x - 1, 0, z - 1, 2, 3, 2, elementColour); accents.Box(x, 3, z, 1, 2, 1, glow); }
                    mechanismPosition = new Vector3(0f, .92f, -.16f); rig.BarrelMotion = Motion.Pulse; rig.MechanismMotion = Motion.Coil; break;
                case 16: // storm crown: central spire plus four focus cells and turning tether ring
                    Ring(turret, 4, stone, elementColour); turret.Box(-1, -1, -1, 2, 3, 2, glow); barrelPosition = new Vector3(0f, 1.10f, 0f);
                    // One glow cell is drawn at each corner (±3, ±3).
                    for (int x = -3; x <= 3; x += 6) for (int z = -3; z <= 3; z += 6) accents.Box(x, 0, z, 1, 3, 1, glow);
                    mechanismPosition = new Vector3(0f, 1.4f, 0f); rig.BarrelMotion = Motion.Coil; rig.MechanismMotion = Motion.Pulse; break;
            }
            VoxelBuilding owner = head.GetComponentInParent<VoxelBuilding>();
            // Seeding from the owning building keeps the decoration the same for a given building
            // seed. Without a building, the weapon id is the seed.
            System.Random random = new System.Random(owner != null ? owner.Seed : id);
            // Three studs at x = −2, 0 and 2 on the back face. Each iteration draws Next(2) for
            // height and then Next(3) for colour, so reordering these calls changes the result for
            // every seed.
            for (int i = 0; i < 3; i++) hull.Set(-2 + i * 2, 1 + random.Next(2), -4, i == random.Next(3) ? trim : elementColour);
            MeshRenderer cubeRenderer = head.GetComponent<MeshRenderer>();
            // Hides the plain cube so only the voxel meshes show.
            if (cubeRenderer != null) cubeRenderer.enabled = false;
            hull.Attach(head, "Weapon hull " + id);
            rig.Barrel = turret.Attach(head, "Weapon moving assembly " + id).transform;
            // The pose is set right after Attach. The animator later reads these values as the
            // rest pose.
            rig.Barrel.localPosition = barrelPosition; rig.Barrel.localRotation = barrelRotation;
            // Every case above draws into accents, so a mechanism is created for every id. Its
            // rotation is left as Attach produced it.
            if (accents.Cells.Count > 0)
            {
                rig.Mechanism = accents.Attach(head, "Weapon mechanism " + id).transform;
                rig.Mechanism.localPosition = mechanismPosition;
            }
            return rig;
        }

        /// <summary>
        /// Draws a square tube 2·radius wide along +z. Its last slice is recoloured as the lip, and
        /// a bore cap sits one cell past the end, inset by one cell on each side but never narrower
        /// than 1. With radius 1 the body is 2×2 and the bore 1×1. With radius 2 the body is 4×4
        /// and the bore 2×2.
        /// </summary>
        private static void Tube(VoxelMesh v, int x, int y, int z, int length, int radius, Color body, Color lip, Color bore)
        {
            v.Box(x - radius, y - radius, z, radius * 2, radius * 2, length, body);
            v.Box(x - radius, y - radius, z + length - 1, radius * 2, radius * 2, 1, lip);
            v.Box(x - Mathf.Max(1, radius - 1), y - Mathf.Max(1, radius - 1), z + length, Mathf.Max(1, radius * 2 - 2), Mathf.Max(1, radius * 2 - 2), 1, bore);
        }

        private static void Tanks(VoxelMesh hull, Color accent, Color trim)
        {
            // Two tanks, each 2 cells wide, at x = −5 and x = 3, flanking the hull.
            for (int x = -5; x <= 3; x += 8) { hull.Box(x, 2, -3, 2, 5, 3, accent); hull.Box(x, 7, -3, 2, 1, 3, trim); }
        }

        private static void Fork(VoxelMesh hull, Color trim, Color glow)
        {
            // Prongs at x = −4 and 4, each topped with a glow bar running forward along z.
            for (int x = -4; x <= 4; x += 8) { hull.Box(x, 3, 0, 1, 5, 1, trim); hull.Box(x, 7, 1, 1, 1, 4, glow); }
        }

        private static void Ring(VoxelMesh v, int radius, Color metal, Color light)
        {
            // Draws a square outline with side 2·radius + 1 in the y = 0 plane. The front and back
            // edges use the metal colour and the left and right edges the light colour.
            v.Box(-radius, 0, -radius, radius * 2 + 1, 1, 1, metal); v.Box(-radius, 0, radius, radius * 2 + 1, 1, 1, metal);
            v.Box(-radius, 0, -radius, 1, 1, radius * 2 + 1, light); v.Box(radius, 0, -radius, 1, 1, radius * 2 + 1, light);
        }
    }
}
