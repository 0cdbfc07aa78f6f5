/*
 * Tracks the item a transformation works on: the original AstSource plus a source builder and a
 * target builder. While Traversing is set, each builder is cloned from the stored source on first
 * read; outside traversal the getters only return what was already stored.
 */
using System;
using Zenletia.Common.AST;

namespace Zenletia.Common.Tools.Transform
{
	public struct ItemData
	{
		private AstSource source;
		private AstSourceBuilder sourceBuilder;
		private AstSourceBuilder targetBuilder;

		public AstSource Source
		{
			get => source ?? sourceBuilder?.Origin;
			internal set
			{
				// A second, different source throws, as does one that differs from an existing
				// builder's Origin; assigning the same object again is allowed.
				if (source is not null && !ReferenceEquals(source, value) || sourceBuilder is not null && !ReferenceEquals(sourceBuilder.Origin, value)) throw new InvalidOperationException("Source already set.");
				source = value;
			}
		}

		[Obsolete("Use SourceBuilder property instead.")]
		public AstSourceBuilder SourceInstance => SourceBuilder;
		public AstSourceBuilder SourceBuilder
		{
			get => Traversing ? (sourceBuilder ??= GetSourceBuilder()) : sourceBuilder;
			internal set
			{
				if (Traversing && sourceBuilder is not null) throw new InvalidOperationException("SourceBuilder already set.");
				Source = value.Origin;
				sourceBuilder = value;
			}
		}

		private AstSourceBuilder GetSourceBuilder()
		{
			// A builder can only be cloned after Source is assigned.
			if (source is null) throw new InvalidOperationException("Source must be set first.");

			return source.ToBuilder();
		}

		public bool HasInstance => sourceBuilder is not null;

		[Obsolete("Use TargetBuilder property instead.")]
		public AstSourceBuilder TargetInstance => TargetBuilder;
		public AstSourceBuilder TargetBuilder
		{
			get => Traversing ? (targetBuilder ??= GetSourceBuilder()) : targetBuilder;
			set
			{
				if (Traversing && targetBuilder is not null) throw new InvalidOperationException("TargetBuilder already set.");
				targetBuilder = value;
			}
		}

		/// <summary>
		/// Once a builder exists, its decorations take precedence over those of the original
		/// source.
		/// </summary>
		public IDecorated Decorated => (IDecorated)sourceBuilder ?? source;

		internal bool Traversing;
	}
}
