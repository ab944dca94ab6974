/*
 * How a Hallucination's body moves, which picks its animation: the sprint flag follows the last
 * gait it moved in.
 */
namespace NorveLin.Enemies.Whispral
{
    public enum Gait
    {
        Still,
        Walk,
        Sprint
    }
}
