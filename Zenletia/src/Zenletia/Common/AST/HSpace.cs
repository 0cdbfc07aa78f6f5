namespace Zenletia.Common.AST
{
    /// <summary>Horizontal white spaces</summary>
    public enum HSpace : int
    {
        /// <summary>One indent</summary>
        Indent,
        /// <summary>Two indents</summary>
        Indent2,
        /// <summary>Three indents</summary>
        Indent3,
        /// <summary>Four indents</summary>
        Indent4,
        /// <summary>One tab</summary>
        Tab,
        /// <summary>Two tabs</summary>
        Tab2,
        /// <summary>Three tabs</summary>
        Tab3,
        /// <summary>Four tabs</summary>
        Tab4,
        /// <summary>One space</summary>
        Space,
        /// <summary>One space</summary>
        Space1,
        /// <summary>Two spaces</summary>
        Space2,
        /// <summary>Three spaces</summary>
        Space3,
        /// <summary>Four spaces</summary>
        Space4,
        /// <summary>Five spaces</summary>
        Space5,
        /// <summary>Six spaces</summary>
        Space6,
        /// <summary>Seven spaces</summary>
        Space7,
        /// <summary>Eight spaces</summary>
        Space8,
        /// <summary>Nine spaces</summary>
        Space9,
        /// <summary>Ten spaces</summary>
        Space10,
    }
}
