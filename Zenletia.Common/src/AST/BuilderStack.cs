/*
 * Keeps a stack of active builders seeded with a root builder, so nested code can find the nearest
 * enclosing builder of a given type. Push and Pop bracket work on a child, and Build always builds
 * the root.
 */
namespace Zenletia.Common.AST
{
	public class BuilderStack
	{
		/// <summary>
		/// Lets the type arguments be inferred from the factory.
		/// </summary>
		public static BuilderStack<T, TBuilder> Create<T, TBuilder>(IBuilderFactory<T, TBuilder> factory, T node = default)
			where T : class, ICompound
			where TBuilder : class, IBuilder<T>
			=> new BuilderStack<T, TBuilder>(node, factory);
	}

	public class BuilderStack<TRoot, TRootBuilder>
		where TRoot : class, IAst
		where TRootBuilder : class, IBuilder<TRoot>
	{
		private readonly Stack<IBuilder<IAst>> stack;
		private readonly TRootBuilder first;

		public BuilderStack(TRoot node, IBuilderFactory<TRoot, TRootBuilder> factory)
		{
			stack = new Stack<IBuilder<IAst>>();
			stack.Push(first = factory.CreateBuilder(node));
		}

		public TBuilder Peek<T, TBuilder>(IBuilderFactory<T, TBuilder> factory)
			where T : class, ICompound
			where TBuilder : IBuilder<T>
		{
			// Enumerates from the top, so the most recently pushed match wins.
			foreach (var builder in stack)
			{
				if (builder is TBuilder r) return r;
			}
			throw new InvalidOperationException($"Cannot find builder of type {typeof(TBuilder).FullName}");
		}

		public TBuilder2 Push<TBuilder2>(TBuilder2 builder)
			where TBuilder2 : class, IBuilder<IAst>
		{
			stack.Push(builder);
			return builder;
		}

		public void Pop<TBuilder2>(TBuilder2 builder)
			where TBuilder2 : class, IBuilder<IAst>
		{
			// Removes the given builder and every entry above it; if it is absent, the stack is
			// emptied before the throw.
			while (true)
			{
				var top = stack.Pop();
				if (top == builder) break;
				if (stack.Count == 0) throw new InvalidOperationException("Provided builder is not in the stack");
			}
		}

		public TRoot Build()
		{
			return first.Build();
		}
	}
}
