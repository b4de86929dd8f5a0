/*
 * Builds a voxel enemy model from four part variants, each 0..9, so a choice matches one of 10,000
 * combinations. A seed becomes a Selection by drawing the four variants from a seeded generator.
 * Build then adds boxes to a new VoxelMesh in a fixed order: legs, body, arms, head, then heavy
 * shoulder pads or a runner stripe, then a badge for every role except Raider. The heavy and
 * runner flags pick a body width, and the body, arms and shoulder pads all take their x positions
 * from it. Coordinates are integer voxel cells, with the feet at y 0 and x centred around 0.
 */
using System;
using Fortress.Enemies;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>
    /// Interchangeable enemy anatomy. Ten versions for each of four body parts
    /// yield exactly 10,000 three-dimensional combinations.
    /// </summary>
    public static class VoxelEnemyParts
    {
        public const int VariantsPerPart = 10;
        public const int CombinationCount = VariantsPerPart * VariantsPerPart * VariantsPerPart * VariantsPerPart;

        public readonly struct Selection
        {
            public readonly int Head, Body, Legs, Arms;
            /// <summary>
            /// Packs the four variants as decimal digits, with head in the ones place and arms in
            /// the thousands, so each valid Selection gets its own value in 0..9999. For head 3,
            /// body 7, legs 0 and arms 2 it is 3 + 70 + 0 + 2000 = 2073.
            /// </summary>
            public int Combination => Head + Body * VariantsPerPart + Legs * 100 + Arms * 1000;

            public Selection(int head, int body, int legs, int arms)
            {
                // Any part outside 0..9 throws, so a constructed Selection only holds indices the
                // part switches handle. default(Selection) is all zeros, which is also in range.
                if (head < 0 || head >= VariantsPerPart ||
                    body < 0 || body >= VariantsPerPart ||
                    legs < 0 || legs >= VariantsPerPart ||
                    arms < 0 || arms >= VariantsPerPart)
                    throw new ArgumentOutOfRangeException(nameof(head), "Each enemy module must be in 0..9.");
                Head = head;
                Body = body;
                Legs = legs;
                Arms = arms;
            }
        }

        public static Selection Select(int seed)
        {
            // A new generator seeded with the caller's value makes the choice repeatable for that
            // seed. Next(10) returns 0..9, matching the constructor's check. The draws run in
            // head, body, legs, arms order, so reordering them changes which parts a given seed
            // yields.
            var rng = new System.Random(seed);
            return new Selection(
                rng.Next(VariantsPerPart),
                rng.Next(VariantsPerPart),
                rng.Next(VariantsPerPart),
                rng.Next(VariantsPerPart));
        }

        /// <summary>
        /// Combines Select with the Selection overload, so equal seeds and flags give the same
        /// parts.
        /// </summary>
        public static VoxelMesh Build(int seed, bool heavy, bool runner, EnemyRole role)
            => Build(Select(seed), heavy, runner, role);

        public static VoxelMesh Build(Selection parts, bool heavy, bool runner, EnemyRole role)
        {
            // The Tank role forces the heavy look even when heavy is passed as false, so tanks
            // always get the heavy skin colour, width 8 and shoulder pads.
            heavy |= role == EnemyRole.Tank;
            var m = new VoxelMesh(step: 0.14f);
            Color skin = heavy ? VoxelPalette.Hex("997B9F") : VoxelPalette.Hex("87AD68");
            Color light = Color.Lerp(skin, VoxelPalette.Stone, 0.35f);
            Color dark = VoxelPalette.Dark;
            // Heavy takes precedence over runner: heavy gives 8, otherwise runner gives 4,
            // otherwise 6.
            int width = heavy ? 8 : runner ? 4 : 6;
            Legs(m, parts.Legs, skin, dark);
            Body(m, parts.Body, width, skin, light, dark);
            Arms(m, parts.Arms, width, skin, light, dark);
            Head(m, parts.Head, skin, light, dark);
            if (heavy)
            {
                // The pads sit over the arms. With width 8 the left pad starts at -4 - 2 = -6 and
                // the right pad at 8/2 - 1 = 3, each three cells wide.
                m.Box(-width / 2 - 2, 8, -2, 3, 2, 5, dark);
                m.Box(width / 2 - 1, 8, -2, 3, 2, 5, dark);
            }
            // Only non-heavy runners get this stripe, so a runner that is also heavy or a Tank
            // never has it. It lies across the top of the head at y 13..14.
            if (runner && !heavy)
                m.Box(-1, 13, -3, 2, 2, 5, VoxelPalette.Hex("D99B56"));

            RoleBadge(m, role);
            return m;
        }

        /// <summary>
        /// Every head shares the 4x4x4 block at y 9..12 and two eyes at y 11. Each variant only
        /// adds boxes, so a variant with no case just gets the plain head, and the same holds for
        /// the other part methods.
        /// </summary>
        static void Head(VoxelMesh v, int variant, Color skin, Color light, Color dark)
        {
            v.Box(-2, 9, -2, 4, 4, 4, skin);
            switch (variant)
            {
                case 0: // earmuffs
                    v.Box(-3, 11, -1, 1, 1, 2, skin); v.Box(2, 11, -1, 1, 1, 2, skin); break;
                case 1: // mohawk
                    v.Box(-3, 12, -2, 6, 1, 4, dark); v.Box(-2, 13, -1, 4, 1, 2, light); break;
                case 2: // side tusks
                    v.Box(-3, 12, -1, 1, 3, 1, light); v.Box(2, 12, -1, 1, 3, 1, light); break;
                case 3: // dorsal crest
                    v.Box(-1, 13, -2, 2, 2, 4, dark); break;
                case 4: // broad jaw
                    v.Box(-2, 9, 2, 4, 2, 2, light); v.Box(-1, 9, 4, 2, 1, 1, dark); break;
                case 5: // cheek plates
                    v.Box(-3, 9, -2, 1, 4, 4, dark); v.Box(2, 9, -2, 1, 4, 4, dark); v.Box(-3, 13, -2, 6, 1, 4, dark); break;
                case 6: // central antenna
                    v.Box(-1, 13, 0, 2, 2, 1, light); v.Box(-2, 15, 0, 4, 1, 1, dark); break;
                case 7: // heavy brow
                    v.Box(-3, 9, -1, 6, 2, 3, light); v.Box(-2, 8, 1, 4, 1, 2, dark); break;
                case 8: // cresting horns
                    v.Box(-2, 13, -2, 1, 2, 1, light); v.Box(1, 13, -2, 1, 2, 1, light); v.Box(-3, 11, -3, 6, 2, 1, dark); break;
                case 9: // mandibles
                    v.Box(-3, 10, 1, 6, 3, 2, dark); v.Box(-1, 9, 2, 2, 2, 2, light); break;
            }
            Color eye = VoxelPalette.Hex("FFE7A0"); eye.a = 2f;
            // The variant 9 mandibles fill z 1..2 across y 10..12, where the eyes would sit.
            // Moving the eyes to z 3 puts them in front of that box.
            int z = variant == 9 ? 3 : 2;
            v.Box(-2, 11, z, 1, 1, 1, eye);
            v.Box(1, 11, z, 1, 1, 1, eye);
        }

        static void Body(VoxelMesh v, int variant, int width, Color skin, Color light, Color dark)
        {
            // Integer division centres the body. Width 6 gives left -3 and spans x -3..2, width 8
            // spans -4..3, and width 4 spans -2..1.
            int left = -width / 2;
            v.Box(left, 4, -2, width, 5, 4, skin);
            // This neck block at y 8..9 links the body top to the head base.
            v.Box(-1, 8, -1, 2, 2, 2, skin);
            switch (variant)
            {
                case 0: v.Box(left, 5, 2, width, 1, 1, dark); break; // chest line
                case 1: v.Box(left, 6, 2, width, 3, 1, light); break; // shell
                case 2: v.Box(-1, 4, 2, 2, 5, 1, dark); v.Box(left, 6, 3, width, 1, 1, light); break; // spine plate
                case 3: v.Box(left, 4, -3, width, 5, 1, dark); v.Box(left - 1, 4, -3, width + 2, 1, 1, dark); break; // back rail
                case 4: v.Box(-2, 5, -4, 4, 3, 2, light); v.Box(-1, 6, -5, 2, 1, 1, dark); break; // chest vents
                case 5: v.Box(left - 1, 4, -2, width + 2, 3, 4, light); break; // yoke
                case 6: for (int y = 4; y < 9; y += 2) v.Box(left, y, 2, width, 1, 1, dark); break; // ribs
                case 7: v.Box(left, 7, 2, width, 2, 2, dark); v.Box(-1, 7, 4, 2, 1, 1, light); break; // shoulder belt
                case 8: v.Box(left - 1, 8, -2, width + 2, 1, 5, light); v.Box(left, 4, 2, width, 2, 1, dark); break; // tautness belts
                // Brackets step two cells from left until they reach width/2. Width 6 places three
                // at x -3, -1 and 1, width 8 places four, and width 4 places two.
                case 9: for (int x = left; x < width / 2; x += 2) v.Box(x, 3, -2, 1, 2, 5, dark); break; // hip brackets
            }
        }

        static void Legs(VoxelMesh v, int variant, Color skin, Color dark)
        {
            for (int side = 0; side < 2; side++)
            {
                // The legs stay at x -3 and 1 whatever the body width. Each is two cells wide,
                // with a column at y 1..3 above foot pieces starting at y 0.
                int x = side == 0 ? -3 : 1;
                v.Box(x, 1, -1, 2, 3, 2, skin);
                switch (variant)
                {
                    case 0: v.Box(x, 0, -1, 2, 2, 3, dark); break; // boot pair
                    case 1: v.Box(x, 0, -2, 2, 1, 5, dark); break; // stilt
                    case 2: v.Box(x - 1, 0, -1, 3, 2, 3, dark); break; // track wheel
                    case 3: v.Box(x, 0, 0, 1, 3, 1, dark); v.Box(x, 0, 1, 2, 1, 2, dark); break; // bladed foot
                    case 4: v.Box(x, 0, 0, 2, 1, 3, skin); v.Box(x, 2, 1, 2, 1, 1, dark); break; // split toe
                    case 5: v.Box(x, 0, -2, 2, 1, 3, dark); v.Box(x, 1, -2, 2, 2, 1, dark); break; // walking heel
                    case 6: v.Box(x, 0, -1, 2, 1, 4, dark); v.Box(x, 2, -2, 2, 1, 4, dark); break; // braced shin
                    case 7: v.Box(x, 0, -1, 1, 1, 4, dark); v.Box(x + 1, 0, -1, 1, 1, 3, skin); break; // spoked tibia
                    case 8: v.Box(x - 1, 0, -2, 3, 1, 4, dark); v.Box(x - 1, 1, -1, 1, 2, 2, dark); break; // supported stance
                    case 9: v.Box(x, 0, -1, 2, 1, 3, skin); v.Box(x, 1, 1, 2, 1, 1, dark); v.Box(x, 3, 1, 2, 1, 1, dark); break; // jointed leg
                }
            }
        }

        static void Arms(VoxelMesh v, int variant, int width, Color skin, Color light, Color dark)
        {
            for (int side = 0; side < 2; side++)
            {
                // The left arm starts two cells left of the body's left edge, and the right arm
                // starts at width/2, just past the right edge. Width 6 gives x -5 and 3 against a
                // body spanning -3..2.
                int x = side == 0 ? -width / 2 - 2 : width / 2;
                v.Box(x, 5, -1, 2, 3, 2, skin);
                switch (variant)
                {
                    case 0: v.Box(x, 4, -1, 2, 2, 3, skin); break; // tapered arm
                    case 1: v.Box(x - 1, 3, -1, 3, 3, 3, dark); break; // reinforced pauldron
                    case 2: v.Box(x, 3, 0, 2, 2, 3, light); v.Box(x, 2, 2, 1, 2, 1, dark); break; // hammer
                    case 3: v.Box(x, 4, 1, 2, 2, 3, dark); v.Box(x, 4, 4, 2, 1, 1, light); break; // pincer
                    case 4: v.Box(x, 2, -1, 1, 4, 2, skin); v.Box(x, 2, 0, 2, 1, 2, light); break; // prod
                    case 5: v.Box(x, 7, -2, 2, 2, 4, light); v.Box(x, 3, -1, 2, 2, 2, dark); break; // raised club
                    case 6: v.Box(x, 4, 1, 2, 2, 2, skin); v.Box(x, 4, 3, 1, 3, 1, dark); break; // double probe
                    case 7: v.Box(x - 1, 4, 1, 3, 4, 1, dark); v.Box(x, 5, 2, 1, 2, 1, light); break; // chisel
                    case 8: v.Box(x, 4, -2, 2, 2, 4, light); v.Box(x, 8, -1, 1, 2, 1, dark); break; // sword/spear
                    case 9: v.Box(x, 3, 0, 2, 3, 2, dark); v.Box(x, 4, 2, 2, 1, 2, light); break; // swinging mace
                }
            }
        }

        static void RoleBadge(VoxelMesh v, EnemyRole role)
        {
            // Raider gets no badge. Healer and Tank have their own colours and shapes, and every
            // other role falls through to the third colour and shape.
            if (role == EnemyRole.Raider) return;
            Color signal = role == EnemyRole.Healer ? VoxelPalette.Hex("EDA7CF")
                : role == EnemyRole.Tank ? VoxelPalette.Hex("7BBAF0")
                : VoxelPalette.Hex("F2C866");
            signal.a = 1.6f;
            // A dark post at y 13..15, above the head block that ends at y 12, carries each badge.
            v.Box(-1, 13, -1, 2, 3, 1, VoxelPalette.Dark);
            if (role == EnemyRole.Healer)
            {
                // The healer badge is a cross: a 2x4 upright with a 4x2 bar across it at y 16..17.
                v.Box(-1, 15, 0, 2, 4, 1, signal);
                v.Box(-2, 16, 0, 4, 2, 1, signal);
            }
            else if (role == EnemyRole.Tank)
            {
                v.Box(-2, 15, 0, 4, 3, 1, signal);
                v.Box(-1, 14, 0, 2, 1, 1, signal);
                v.Box(-1, 16, 1, 2, 1, 1, VoxelPalette.Dark);
            }
            else
            {
                // The fallthrough badge is an upright with two crossbars, six cells wide at y 16
                // and four cells wide at y 17.
                v.Box(-1, 15, 0, 2, 4, 1, signal);
                v.Box(-2, 17, 0, 4, 1, 1, signal);
                v.Box(-3, 16, 0, 6, 1, 1, signal);
            }
        }
    }
}
