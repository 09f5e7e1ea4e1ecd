/*
 * Holds the data for one UI particle: its RectTransform and Image, motion values such as velocity,
 * friction, gravity and spin, plus life, decay, colour and a shape to draw.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelraVex.Animation
{
    public enum ParticleShape { Circle, Square, Spark, Ring }

    public struct UIParticle
    {
        public RectTransform rt;
        public Image image;
        public Vector2 position;
        public Vector2 velocity;
        public float life;
        public float decay;
        public float friction;
        public float gravity;
        public float size;
        public float rotation;
        public float rotationSpeed;
        public Color color;
        public ParticleShape shape;
    }
}
