/*
 * Core game enums: the six card colours, the four card types and the seven game phases in
 * declaration order.
 */
namespace MelraVex
{
    public enum CardColor
    {
        Waffen,
        Macht,
        Laender,
        Glaube,
        Wissen,
        Gold
    }

    public enum CardType
    {
        Army,
        Reaction,
        Tactic,
        Keep
    }

    public enum GamePhase
    {
        Draw,
        Upkeep,
        Attack,
        Block,
        Damage,
        Build,
        End
    }
}
