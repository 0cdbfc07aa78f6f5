/*
 * Parse delegates take an owner parser and a token fragment by in reference; the second form adds
 * a struct parameter, which is also passed by in reference.
 */
using Zenletia.Matchine.Runtime.Collections;
using Zenletia.Parsers.Coco;

namespace Zenletia.Common.Tools.Parser;

public delegate TReturn ParseMethod<TOwner, TReturn>(TOwner parser, in Fragment<Token> s);
public delegate TReturn ParseMethod<TOwner, TParam, TReturn>(TOwner parser, in Fragment<Token> s, in TParam data) where TParam : struct;
