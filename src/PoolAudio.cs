using System.Collections.Generic;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// Table sounds: ball clacks, cushions and pockets from the simulation's impacts, the cue
    /// strike, and a looping roll that follows the balls' speeds. The clips are made in code.
    /// </summary>
    public sealed class PoolAudio : MonoBehaviour
    {
        private AudioSource shots, roll;
        private AudioClip clack, cushion, pocket, strike;

        private void Awake()
        {
            shots = gameObject.AddComponent<AudioSource>();
            shots.playOnAwake = false;
            roll = gameObject.AddComponent<AudioSource>();
            roll.playOnAwake = false; roll.loop = true; roll.volume = 0f;
            clack = Synth("Clack", 1800f, .06f, 70f, .15f);
            cushion = Synth("Cushion", 130f, .14f, 24f, .3f);
            pocket = Synth("Pocket", 85f, .32f, 10f, .45f);
            strike = Synth("Cue strike", 1100f, .07f, 50f, .25f);
            // Seventy whole cycles in one second and no decay, so the loop joins without a click.
            roll.clip = Synth("Roll", 70f, 1f, 0f, .8f);
        }

        public void PlayImpacts(List<PoolSimulation.Impact> impacts)
        {
            foreach (var impact in impacts)
            {
                float volume = Loudness(impact.Speed);
                // Balls settling against each other report tiny impacts that would only be noise.
                if (volume < .03f) { continue; }
                AudioClip clip = impact.Kind == PoolSimulation.ImpactKind.Ball ? clack
                    : impact.Kind == PoolSimulation.ImpactKind.Cushion ? cushion : pocket;
                shots.PlayOneShot(clip, volume);
            }
        }

        public void UpdateRolling(List<PoolSimulation.Ball> balls, float deltaTime)
        {
            float total = 0f;
            foreach (var ball in balls)
            {
                // Only balls on the cloth roll; airborne ones are silent until they land.
                if (ball.InPlay && ball.Height <= 0f) { total += ball.Velocity.magnitude; }
            }
            // The volume eases towards its target so the roll fades rather than cuts out, and the
            // loop stops once it is silent.
            roll.volume = Mathf.MoveTowards(roll.volume, .5f * Loudness(total), deltaTime * 3f);
            if (roll.volume > 0f && !roll.isPlaying) { roll.Play(); }
            else if (roll.volume <= 0f && roll.isPlaying) { roll.Stop(); }
        }

        public void CueStrike(float speed) { shots.PlayOneShot(strike, Loudness(speed)); }

        private static float Loudness(float speed)
        {
            // Relative to the hardest stroke; the square root follows heard loudness better than
            // the speed itself, so soft touches stay audible.
            return Mathf.Sqrt(Mathf.Clamp01(speed / PoolSimulation.ShotSpeed(1f)));
        }

        private static AudioClip Synth(string name, float frequency, float duration, float decay, float noise)
        {
            // Mono clip at 22 050 Hz like the game's effect sounds: a tone with some noise for the
            // knock, fading exponentially at `decay` per second.
            int count = Mathf.CeilToInt(22050f * duration);
            var samples = new float[count];
            var random = new System.Random(count);
            for (int i = 0; i < count; i++)
            {
                float t = i / 22050f;
                float tone = Mathf.Sin(2f * Mathf.PI * frequency * t);
                float hiss = (float)random.NextDouble() * 2f - 1f;
                samples[i] = Mathf.Lerp(tone, hiss, noise) * Mathf.Exp(-decay * t) * .6f;
            }
            AudioClip clip = AudioClip.Create(name, count, 1, 22050, false);
            clip.SetData(samples, 0); return clip;
        }
    }
}
