/*
 * The sign, on the other clients, that a teammate is haunted: their avatar's pupils widen for as
 * long as a Whispral is attached to them, and go back to the size they had after.
 */
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// On a haunted player's avatar, on every client but theirs: the victim sees Hallucinations, the others
    /// see only the victim's stare.
    /// </summary>
    public sealed class DilatedPupils : MonoBehaviour
    {
        private static readonly QuavavanLogger LOG = QuavavanLogger.Create<DilatedPupils>();

        private const float DilatedScale = 2f;

        private PlayerEyes _eyes;

        /// <summary>The size the pupils had before they were widened, put back when the haunting ends.</summary>
        private float _restSize;

        private bool _dilated;

        /// <summary>Widens the pupils while <paramref name="haunted"/>, restores them after; repeats change nothing.</summary>
        public void Apply(bool haunted)
        {
            if (haunted == _dilated) return;
            _dilated = haunted;

            var avatar = GetComponent<PlayerAvatar>();
            if (haunted)
            {
                // The eyes live on the avatar's visuals, which are not the avatar's own object.
                _eyes = avatar.playerAvatarVisuals.GetComponent<PlayerEyes>();
                _restSize = _eyes.pupilSizeMultiplier;
                _eyes.pupilSizeMultiplier = _restSize * DilatedScale;
            }
            else if (_eyes)
            {
                _eyes.pupilSizeMultiplier = _restSize;
            }

            LOG.Debug($"Pupils of {avatar.playerName} {(haunted ? "dilated" : "back to their size")}");
        }
    }
}
