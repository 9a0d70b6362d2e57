namespace JustDropItems
{
    /// <summary>Kinds of item stacks.</summary>
    public enum ItemKind : byte
    {
        Permanent,
        Ethereal,
        Temporary,
        Shared
    }

    public enum RecyclerMode
    {
        OncePerItem,
        Never,
        Unlimited
    }

    /// <summary>Where the amount popup docks against the icon.</summary>
    public enum PopupSide
    {
        Right,
        Below,
        Left,
        Above
    }

    /// <summary>Order of the amount display.</summary>
    public enum KindOrder : byte
    {
        /// <summary>
        /// These are all six orders of permanent, ethereal and temporary; Shared has no place in
        /// them.
        /// </summary>
        PermanentEtherealTemporary,     // P, E, T
        PermanentTemporaryEthereal,     // P, T, E
        EtherealPermanentTemporary,     // E, P, T
        EtherealTemporaryPermanent,     // E, T, P
        TemporaryPermanentEthereal,     // T, P, E
        TemporaryEtherealPermanent      // T, E, P
    }

    /// <summary>Whose items a player may move.</summary>
    public enum TakeFromMode
    {
        OwnOnly,    // every player acts with their own items only
        HostAll,    // the host may also act on everyone's items
        Everyone    // every player may act on everyone's items
    }

    /// <summary>A mouse button the mod acts with, constrained to what the mouse has.</summary>
    public enum MouseButton
    {
        /// <summary>
        /// Values equal InputButton's, so TradeSlot compares the two enums by their ints.
        /// </summary>
        Left = (int)UnityEngine.EventSystems.PointerEventData.InputButton.Left,
        Right = (int)UnityEngine.EventSystems.PointerEventData.InputButton.Right,
        Middle = (int)UnityEngine.EventSystems.PointerEventData.InputButton.Middle
    }

    /// <summary>A controller button the mod acts with.</summary>
    public enum PadButton
    {
        /// <summary>
        /// Names print as written in the controller hints, and each value must stay below 256 to
        /// fit its byte in the packed bindings.
        /// </summary>
        A, B, X, Y, LB, RB, LT, RT, LeftStick, RightStick
    }
}
