/*
 * What an Attach or Detach did to a player's haunted state, so that effects start and stop once
 * however many Whisprals overlap.
 */
namespace NorveLin.Enemies.Whispral
{
    public enum HauntedTransition
    {
        NoChange,
        BecameHaunted,
        StoppedBeingHaunted
    }
}
