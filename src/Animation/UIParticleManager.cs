using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MelraVex.UI;

namespace MelraVex.Animation
{
    /// <summary>
    /// Spawns small Image particles under the overlay root and steps them every frame: they move
    /// by velocity, friction and gravity, turn, shrink and fade as their life decays, and are
    /// destroyed when it is spent. Positions are overlay-local anchored positions.
    /// </summary>
    public class UIParticleManager : MonoBehaviour
    {
        private static UIParticleManager _instance;
        public static UIParticleManager Instance => _instance;

        private Transform root;
        private readonly List<UIParticle> particles = new List<UIParticle>();

        public void Initialize(Transform root)
        {
            _instance = this;
            this.root = root;
        }

        // -------------------------------------------------------
        // Emitters
        // -------------------------------------------------------
        public void EmitBurst(Vector2 position, Color color, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 dir = RandomDirection();
                Spawn(position, dir * Random.Range(2f, 7f), color, Random.Range(4f, 9f),
                    Random.Range(0.015f, 0.03f), 0.93f, 0.05f, Random.Range(-5f, 5f), ParticleShape.Circle);
            }
        }

        /// <summary>
        /// Particles start spread across the given width and drift upwards.
        /// </summary>
        public void EmitRising(Vector2 position, Color color, int count, float spread)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 start = position + new Vector2(Random.Range(-spread, spread) * 0.5f, Random.Range(-10f, 10f));
                Vector2 velocity = new Vector2(Random.Range(-0.3f, 0.3f), Random.Range(1f, 2.5f));
                Spawn(start, velocity, color, Random.Range(3f, 7f),
                    Random.Range(0.012f, 0.025f), 0.99f, -0.02f, 0f, ParticleShape.Circle);
            }
        }

        /// <summary>
        /// Fast, short-lived fragments and one expanding ring at the point of impact.
        /// </summary>
        public void EmitImpact(Vector2 position, Color color, int count)
        {
            Spawn(position, Vector2.zero, color, 40f, 0.04f, 1f, 0f, 0f, ParticleShape.Ring);
            for (int i = 0; i < count; i++)
            {
                Vector2 dir = RandomDirection();
                Spawn(position, dir * Random.Range(5f, 12f), color, Random.Range(3f, 7f),
                    Random.Range(0.03f, 0.05f), 0.85f, 0.15f, Random.Range(-10f, 10f), ParticleShape.Square);
            }
        }

        /// <summary>
        /// Pieces spawn over the given area and fall away spinning.
        /// </summary>
        public void EmitShatter(Vector2 position, Vector2 size, Color color, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 offset = new Vector2(Random.Range(-0.5f, 0.5f) * size.x, Random.Range(-0.5f, 0.5f) * size.y);
                Vector2 velocity = offset * 0.05f + new Vector2(Random.Range(-1.5f, 1.5f), Random.Range(1f, 4f));
                Spawn(position + offset, velocity, color, Random.Range(6f, 14f),
                    Random.Range(0.012f, 0.02f), 0.98f, 0.25f, Random.Range(-12f, 12f), ParticleShape.Square);
            }
        }

        public void EmitSparks(Vector2 position, Color color, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 dir = RandomDirection();
                Spawn(position, dir * Random.Range(4f, 9f), color, Random.Range(3f, 5f),
                    Random.Range(0.03f, 0.05f), 0.9f, 0.1f, 0f, ParticleShape.Spark);
            }
        }

        /// <summary>
        /// Particles leave the start point at different speeds along the line, so they string out
        /// into a trail; the fastest reach the end point as their life runs out.
        /// </summary>
        public void EmitManaTrail(Vector2 from, Vector2 to, Color color, int count)
        {
            Vector2 path = to - from;
            for (int i = 0; i < count; i++)
            {
                float decay = Random.Range(0.025f, 0.035f);
                Vector2 start = from + new Vector2(Random.Range(-4f, 4f), Random.Range(-4f, 4f));
                Spawn(start, path * (decay * Random.Range(0.6f, 1f)), color, Random.Range(3f, 6f),
                    decay, 1f, 0f, 0f, ParticleShape.Circle);
            }
        }

        /// <summary>
        /// Confetti in gold, white and the card colours, spread over the area and falling.
        /// </summary>
        public void EmitVictory(Vector2 center, Vector2 area)
        {
            var colors = new List<Color> { ColorUtil.GoldAccent, Color.white };
            colors.AddRange(ColorUtil.CardColors.Values);
            for (int i = 0; i < 80; i++)
            {
                Vector2 start = center + new Vector2(Random.Range(-0.5f, 0.5f) * area.x, Random.Range(0f, 0.5f) * area.y);
                Vector2 velocity = new Vector2(Random.Range(-1.5f, 1.5f), Random.Range(0f, 3f));
                Spawn(start, velocity, colors[Random.Range(0, colors.Count)], Random.Range(6f, 12f),
                    Random.Range(0.006f, 0.012f), 0.99f, 0.06f, Random.Range(-8f, 8f), ParticleShape.Square);
            }
        }

        // -------------------------------------------------------
        // Simulation
        // -------------------------------------------------------
        private void Spawn(Vector2 position, Vector2 velocity, Color color, float size, float decay,
            float friction, float gravity, float rotationSpeed, ParticleShape shape)
        {
            var go = CardRenderer.CreatePanel(root, "Particle", new Vector2(size, size));
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            // Sparks are thin streaks rather than dots.
            if (shape == ParticleShape.Spark) rt.sizeDelta = new Vector2(size * 3f, size * 0.5f);
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;

            particles.Add(new UIParticle
            {
                rt = rt,
                image = image,
                position = position,
                velocity = velocity,
                life = 1f,
                decay = decay,
                friction = friction,
                gravity = gravity,
                size = size,
                rotation = Random.Range(0f, 360f),
                rotationSpeed = rotationSpeed,
                color = color,
                shape = shape
            });
        }

        void Update()
        {
            // Decay, friction and gravity are per step of a 60 fps frame, scaled by the real
            // frame time.
            float step = Time.deltaTime * 60f;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.life -= p.decay * step;
                // A particle whose object went with the overlay canvas (CleanupUI destroys it) is
                // dropped as well.
                if (p.life <= 0f || p.rt == null)
                {
                    if (p.rt != null) Destroy(p.rt.gameObject);
                    particles.RemoveAt(i);
                    continue;
                }

                p.velocity = p.velocity * Mathf.Lerp(1f, p.friction, step);
                p.velocity = p.velocity + new Vector2(0f, -p.gravity * step);
                p.position = p.position + p.velocity * step;
                p.rotation += p.rotationSpeed * step;

                p.rt.anchoredPosition = p.position;
                p.rt.localEulerAngles = new Vector3(0f, 0f, p.rotation);
                // Particles shrink as they fade; a ring grows instead.
                float scale = p.shape == ParticleShape.Ring ? 2f - p.life : p.life;
                p.rt.localScale = new Vector3(scale, scale, 1f);
                p.image.color = new Color(p.color.r, p.color.g, p.color.b, p.color.a * p.life);

                // UIParticle is a struct: the changed copy has to be written back.
                particles[i] = p;
            }
        }

        private static Vector2 RandomDirection()
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
    }
}
