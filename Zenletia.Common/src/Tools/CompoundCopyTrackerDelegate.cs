/*
 * Reports an old and a new compound under a root, with a flag that is set when the new one is a
 * clone.
 */
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools;

public delegate void CompoundCopyTrackerDelegate(ICompound root, ICompound oldNode, ICompound newNode, bool isClone);
