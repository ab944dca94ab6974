/*
 * Keeps the set of Whispral View IDs attached to this player and turns Attach and Detach calls
 * into HauntedTransition values. These change only at the empty/non-empty boundary, so callers
 * react once when haunting starts and once when it ends, however many Whisprals overlap.
 */
using System.Collections.Generic;

namespace NorveLin.Enemies.Whispral
{
    /// <summary>
    /// The set of Whispral instances currently attached to this player.
    ///
    /// A detached or destroyed Whispral is removed by its unique View ID, so delayed
    /// leave/destroy reports cannot release another attachment.
    /// </summary>
    public sealed class Attachments
    {
        private readonly HashSet<int> _whispralViewIDs = new();

        public bool IsHaunted => _whispralViewIDs.Count > 0;

        /// <summary>
        /// Reports a change only on the transition where the set becomes non-empty.
        /// </summary>
        public HauntedTransition Attach(int whispralViewID)
        {
            // A duplicate ID fails Add and returns NoChange. A new ID reports BecameHaunted only
            // when it is now the sole entry; attaching 7 and then 9 gives BecameHaunted, then
            // NoChange.
            if (!_whispralViewIDs.Add(whispralViewID) || _whispralViewIDs.Count != 1)
            {
                return HauntedTransition.NoChange;
            }

            return HauntedTransition.BecameHaunted;
        }

        /// <summary>
        /// Reports a change only when the last attached Whispral is removed.
        /// </summary>
        public HauntedTransition Detach(int whispralViewID)
        {
            // Removing an unknown ID returns NoChange. With 7 and 9 attached, detaching 9 and then
            // 7 gives NoChange, then StoppedBeingHaunted.
            if (!_whispralViewIDs.Remove(whispralViewID) || _whispralViewIDs.Count != 0)
            {
                return HauntedTransition.NoChange;
            }

            return HauntedTransition.StoppedBeingHaunted;
        }
    }
}
