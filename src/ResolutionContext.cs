/*
 * Carries one resolution request: the requested type, the requesting context and the list that
 * collects activation callbacks.
 */
using System;
using System.Collections.Generic;

namespace Sellerix.IOC
{
	internal struct ResolutionContext
    {
        public Type Type { get; }
        public IContextInner Context { get; }
        public List<Action<IContext>> OnActivatedActions { get; }

        public ResolutionContext(Type type, IContextInner context, List<Action<IContext>> onActivatedActions = null)
        {
            Type = type;
            Context = context;
            // The list is shared by reference across copies and nested requests, so every callback
            // from one Resolve call lands in a single list.
            OnActivatedActions = onActivatedActions ?? new List<Action<IContext>>();
        }
    }
}
