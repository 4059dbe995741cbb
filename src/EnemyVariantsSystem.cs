/*
 * Turns certain monster bodies into themed variants that fire periodic area pulses. The plugin's
 * Update polls Scan, which finds each monster-team CharacterBody that has no MathEnemy yet, picks
 * a kind from the start of its object name, and attaches and initializes a MathEnemy. Initialize
 * builds the tint, a label and a spinning orbit of four bars, then forces a stat recalculation so
 * the plugin's stat hook can read Kind. After that, FixedUpdate fires a BlastAttack at a set
 * interval for each kind, but only on the server, only while the body is alive and only while
 * pulses are enabled.
 */
using RoR2;
using UnityEngine;

namespace EquationInvasion
{
    internal static class EnemyVariantsSystem
    {
        public static void Scan()
        {
            // Each call searches the whole scene, so the MathEnemy check below is what stops
            // repeated scans from converting a body twice.
            var bodies = Object.FindObjectsOfType<CharacterBody>();
            foreach (var body in bodies)
            {
                if (body == null || body.teamComponent == null || body.teamComponent.teamIndex != TeamIndex.Monster) continue;
                if (body.GetComponent<MathEnemy>() != null) continue;

                MathEnemyKind kind;
                string bodyName = body.gameObject.name;
                // Only the start of the object name is tested, and a monster that matches none of
                // the three prefixes is skipped.
                if (bodyName.StartsWith("LemurianBody")) kind = MathEnemyKind.Derivative;
                else if (bodyName.StartsWith("GolemBody")) kind = MathEnemyKind.Eigen;
                else if (bodyName.StartsWith("WispBody")) kind = MathEnemyKind.Integral;
                else continue;

                body.gameObject.AddComponent<MathEnemy>().Initialize(body, kind);
            }
        }
    }

    /// <summary>
    /// Per-body component that holds the pulse schedule and the visuals it creates; Kind is set
    /// only by Initialize, which has to run before the stat hook or FixedUpdate can use it.
    /// </summary>
    internal sealed class MathEnemy : MonoBehaviour
    {
        private CharacterBody body;
        private float nextPulse;
        private TextMesh headline;
        private Transform orbit;
        private float warningUntil;
        private Color color;

        public MathEnemyKind Kind { get; private set; }

        public void Initialize(CharacterBody character, MathEnemyKind kind)
        {
            body = character;
            Kind = kind;

            // Height places the label above the body, and the orbit sits at 60% of it, e.g. 4.2 ×
            // 0.6 = 2.52 for an Eigen golem.
            float height = kind switch { MathEnemyKind.Integral => 2.1f, MathEnemyKind.Eigen => 4.2f, _ => 2.5f };
            string title = kind switch { MathEnemyKind.Eigen => "lambda  EIGEN GOLEM", MathEnemyKind.Derivative => "d/dx  CHAIN STALKER", _ => "INTEGRAL WISP" };

            color = kind switch { MathEnemyKind.Eigen => new Color(0.8f, 0.38f, 1f), MathEnemyKind.Derivative => new Color(1f, 0.43f, 0.2f), _ => new Color(0.13f, 0.86f, 1f) };
            MathVisuals.TintMeshRenderers(gameObject, color);

            headline = MathVisuals.Label(transform, title, new Vector3(0f, height, 0f), color, 0.18f, 38);

            var rig = new GameObject("Equation_Orbit");
            rig.transform.SetParent(transform, false);
            rig.transform.localPosition = new Vector3(0f, height * 0.6f, 0f);
            rig.AddComponent<SlowSpin>().Speed = kind == MathEnemyKind.Eigen ? 55f : 90f;
            orbit = rig.transform;

            // Four bars at 90° steps: i = 1 gives an angle of π/2, so the position is (0, 0,
            // radius) and the yaw is 90°.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f;
                float radius = kind == MathEnemyKind.Eigen ? 1.8f : 0.9f;
                var particle = MathVisuals.Cuboid(orbit, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), new Vector3(0.1f, 0.1f, 0.58f), color, "Equation_Particle");
                particle.transform.localRotation = Quaternion.Euler(15f, angle * Mathf.Rad2Deg, 20f);
            }

            // The first pulse waits 10 s for Eigen and 8 s for the other kinds; later pulses use
            // the intervals in FixedUpdate.
            nextPulse = Time.fixedTime + (kind == MathEnemyKind.Eigen ? 10f : 8f);
            // Recalculating now lets OnRecalculateStats in the plugin find the new component and
            // apply this kind's bonuses.
            body.RecalculateStats();
        }

        private void FixedUpdate()
        {
            if (body == null || body.healthComponent == null || !body.healthComponent.alive) return;

            if (!EquationInvasionPlugin.EnemyPulses.Value) return;
            // The blasts are fired by the server, so clients keep the visuals but never fire.
            if (!UnityEngine.Networking.NetworkServer.active) return;
            if (Time.fixedTime < nextPulse) return;

            // The next pulse is scheduled before this one fires, e.g. an Integral wisp pulses
            // every 9 s.
            float interval = Kind switch { MathEnemyKind.Eigen => 12f, MathEnemyKind.Integral => 9f, _ => 8f };
            nextPulse = Time.fixedTime + interval;
            float baseRadius = Kind == MathEnemyKind.Eigen ? 12f : 7.5f;

            // Damage is the body's current damage stat times the configured multiplier, which is
            // clamped to at least 0; linear falloff lowers damage with distance, and a proc
            // coefficient of 0 keeps pulses from triggering on-hit effects.
            var blast = new BlastAttack
            {
                attacker = body.gameObject, inflictor = body.gameObject,
                teamIndex = TeamIndex.Monster, position = body.corePosition,
                radius = baseRadius, baseDamage = body.damage * Mathf.Max(0f, EquationInvasionPlugin.PulseDamage.Value),
                baseForce = 250f, procCoefficient = 0f, crit = false,
                falloffModel = BlastAttack.FalloffModel.Linear,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            blast.Fire();
        }
    }

    internal enum MathEnemyKind
    {
        Derivative = 0,
        Eigen = 1,
        Integral = 2,
    }
}
