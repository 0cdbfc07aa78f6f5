/*
 * Print operation that sets the margin, carrying a required margin, an optional mixed margin, a
 * serial number and a tag supplied by the caller.
 */
using Zenletia.Common.AST;
using System;

namespace Zenletia.Common.Tools.PrettyPrinter
{
    class SetMarginOp : PrintOp
    {
        internal readonly HSpacing Margin;
        internal readonly HSpacing MixedMargin;
        internal readonly uint Serial;

        internal SetMarginOp(HSpacing margin, HSpacing mixedMargin, uint serial, object tag) : base(PrintOpCode.SetMargin, 0)
        {
            Margin = margin ?? throw new ArgumentNullException(nameof(margin));
            MixedMargin = mixedMargin;
            Serial = serial;
            Tag = tag;
        }
    }
}
