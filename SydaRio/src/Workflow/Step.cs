using System.Collections.Generic;
using System.Windows.Controls;
using SydaRio.ViewModels;

namespace SydaRio.Workflow
{
	/// <summary>
	/// One page of the wizard with its model. Next holds the steps reachable from this one, so
	/// FindStep can reach every step linked below the first.
	/// </summary>
	public class Step<T> where T : struct
	{
		public Step(T step, Page page, PageViewModel<T> model)
		{
			Type = step;
			Page = page;
			PageViewModel = model;
			Next = new List<Step<T>>();
		}

		public T Type { get; private set; }

		public Workflow<T> Workflow { get; set; }

		public Page Page { get; private set; }

		public PageViewModel<T> PageViewModel { get; private set; }

		public List<Step<T>> Next { get; private set; }

		/// <summary>
		/// Depth-first search of this step and the steps linked below it; null when none has the type.
		/// </summary>
		public Step<T> FindStep(T type)
		{
			return FindStep(type, new HashSet<Step<T>>());
		}

		private Step<T> FindStep(T type, HashSet<Step<T>> visited)
		{
			if (!visited.Add(this))
				return null;
			if (EqualityComparer<T>.Default.Equals(Type, type))
				return this;

			foreach (var step in Next)
			{
				var found = step.FindStep(type, visited);
				if (found != null)
					return found;
			}
			return null;
		}
	}
}
