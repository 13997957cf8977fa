// Stand-in for Animancer's AnimancerLayer and AnimancerState: plain containers that the game stand-in fills through
// CreateState and Play. Nothing is sampled or animated: a state's NormalizedTime is whatever the host set. A layer's
// StartFade moves its Weight linearly towards the target over the fade duration, measured in UnityEngine.Time.time
// (the weight is worked out when read, so no per-frame update is needed); setting Weight or Stop() ends a fade.
using System.Collections.Generic;
using UnityEngine;

namespace Animancer
{
    public class AnimancerState
    {
        public AnimancerLayer Layer { get; internal set; }
        public AnimationClip Clip { get; }
        public object Key { get; set; }
        public float Weight { get; set; }
        public float NormalizedTime { get; set; }
        public bool IsPlaying { get; set; }

        public AnimancerState(AnimationClip clip) => Clip = clip;

        // Like Animancer: pauses at time 0 with no weight.
        public void Stop()
        {
            Weight = 0f;
            IsPlaying = false;
            NormalizedTime = 0f;
        }
    }

    public class AnimancerLayer
    {
        readonly List<AnimancerState> children = new();
        float weight, fadeFrom, fadeTo, fadeStart, fadeDuration;
        bool fading;

        public bool IsAdditive { get; set; }
        public AnimancerState CurrentState { get; private set; }
        // Host-side record (not Animancer API): true after Stop() until the next Play or StartFade towards a weight above 0.
        public bool IsStopped { get; private set; }

        public int ChildCount => children.Count;
        public AnimancerState GetChild(int index) => children[index];

        public float Weight
        {
            get
            {
                if (!fading) return weight;
                float t = fadeDuration <= 0f ? 1f : Mathf.Clamp01((Time.time - fadeStart) / fadeDuration);
                if (t >= 1f) { fading = false; weight = fadeTo; return weight; }
                return Mathf.Lerp(fadeFrom, fadeTo, t);
            }
            set { fading = false; weight = value; }
        }

        public float TargetWeight => fading ? fadeTo : weight;

        public void StartFade(float targetWeight, float fadeDuration)
        {
            fadeFrom = Weight;
            fadeTo = targetWeight;
            fadeStart = Time.time;
            this.fadeDuration = fadeDuration;
            fading = true;
            if (targetWeight > 0f) IsStopped = false;
        }

        public void Stop()
        {
            Weight = 0f;
            foreach (var child in children) child.Stop();
            IsStopped = true;
        }

        // Adds a new state for the clip with no weight; it does not play until Play.
        public AnimancerState CreateState(AnimationClip clip)
        {
            var state = new AnimancerState(clip) { Layer = this };
            children.Add(state);
            return state;
        }

        // Like Animancer's Play without a fade: the clip's state (reused or created) plays at the weight, every other
        // state stops, and a layer at weight 0 is raised to 1.
        public AnimancerState Play(AnimationClip clip, float weight = 1f)
        {
            var state = children.Find(s => s.Clip == clip) ?? CreateState(clip);
            foreach (var child in children)
                if (child != state) child.Stop();
            state.Weight = weight;
            state.IsPlaying = true;
            CurrentState = state;
            IsStopped = false;
            if (TargetWeight == 0f) Weight = 1f;
            return state;
        }
    }
}
