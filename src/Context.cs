/*
 * Resolves service instances from a flat array of registrations, falling back to an optional
 * parent context. A request tries, in order, a direct registration and then a synthesized
 * IEnumerable<T>, Func<T> or Lazy<T>, first in this context and then up the parent chain.
 * Non-transient instances are cached per service type: singletons in the context that holds the
 * registration, scoped ones in the context that made the request, which also takes ownership of
 * disposable results. OnActivated callbacks gathered during one Resolve call run only after the
 * whole object graph is built, and Dispose releases every owned object.
 */
using Sellerix.IOC.Exceptions;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Sellerix.IOC
{
    internal class Context : IContext, IDisposable, IContextInner
    {
        private readonly IContextInner _parentContext;
        private readonly IRegistration[] _registrations;
        /// <summary>
        /// Keyed by service type; each entry pairs the registration that built an instance with its
        /// result. A key holds several entries when more than one registration serves the type, for
        /// example after an IEnumerable&lt;T&gt; request.
        /// </summary>
        private readonly Dictionary<Type, List<(IRegistration registration, ResolvedInfo resolvedInfo)>> _resolvedImplementations
            = new Dictionary<Type, List<(IRegistration registration, ResolvedInfo resolvedInfo)>>();
        /// <summary>
        /// Objects disposed with this context: container-owned instances from the registrations,
        /// plus disposable results of resolutions that this context owns.
        /// </summary>
        private readonly List<IDisposable> _scopeLifetimeObjects = new List<IDisposable>();

        public Context(IRegistration[] registrations, IContextInner parentContext)
        {
            _registrations = registrations;
            _parentContext = parentContext;
            // Instance registrations never pass through TrackInstance, so their disposable
            // instances are tracked here, once, at construction.
            RegisterDisposableInstances(registrations);
        }

        private void RegisterDisposableInstances(IRegistration[] registrations)
        {
            foreach (var r in registrations)
            {
                if (r is IInstanceRegistration instanceRegistration && instanceRegistration.ContainerOwned
                    && instanceRegistration.Instance is IDisposable d)
                {
                    _scopeLifetimeObjects.Add(d);
                }
            }
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>
        /// Registrations also call this for their constructor arguments. The lookup walks the
        /// parent chain, but resolutionContext.Context still names the original requester.
        /// </summary>
        public bool TryResolve(ResolutionContext resolutionContext, out object instance)
        {
            return TryResolveInner(resolutionContext, out instance)
                || (_parentContext?.TryResolve(resolutionContext, out instance) ?? false);
        }


        public object Resolve(Type type)
        {
            try
            {
                // This context becomes the requester, which decides where scoped instances are
                // cached and which cached instances may be reused.
                var resolutionContext = new ResolutionContext(type, this);
                if (!TryResolve(resolutionContext, out var instance))
                {
                    // Thrown inside the try block, so callers receive it wrapped in the
                    // TypeResolutionException below, like any other failure.
                    throw new MissingDependencyException(type);
                }

                // Runs after the full graph exists, so a callback can rely on all dependencies
                // having been constructed; it is skipped when resolution fails.
                RunOnActivatedActions(resolutionContext);

                return instance;
            }
            catch (Exception ex)
            {
                throw new TypeResolutionException($"Can't resolve type {type}. Exception was thrown!", ex);
            }

            void RunOnActivatedActions(ResolutionContext context)
            {
                foreach (var action in context.OnActivatedActions)
                {
                    // Each action receives this context, the one Resolve was called on, whichever
                    // context built the instance.
                    action(this);
                }
            }
        }

        /// <summary>
        /// The order matters: a registration made directly for a type such as Func&lt;X&gt; or
        /// IEnumerable&lt;X&gt; is found by TryResolveType before the synthesized wrapper is tried.
        /// </summary>
        private bool TryResolveInner(ResolutionContext resolutionContext, out object instance)
        {
            // Need to resolve types in right order for each of this types!

            if (TryResolveType(resolutionContext, out instance))
            {
                return true;
            }

            if (TryResolveIEnumerable(resolutionContext, out instance))
            {
                return true;
            }

            if (TryResolveFunc(resolutionContext, out instance))
            {
                return true;
            }

            if (TryResolveLazy(resolutionContext, out instance))
            {
                return true;
            }

            return false;
        }

        private bool TryResolveFunc(ResolutionContext resolutionContext, out object instance)
        {
            instance = null;

            var type = resolutionContext.Type;

            // Is generic type?
            if (!type.IsConstructedGenericType)
            {
                return false;
            }

            // Is Func<>?
            if (type.GetGenericTypeDefinition() != typeof(Func<>))
            {
                return false;
            }

            var genericType = type.GetGenericArguments()[0];
            // The delegate is bound to the requesting context, so each call performs a fresh
            // Resolve there, with its own activation callbacks and error wrapping; lifetime
            // caching still applies.
            instance = GetFuncOfT(type, genericType, resolutionContext.Context);
            return true;
        }

        /// <summary>
        /// Finds the parameterless generic Resolve&lt;T&gt;() overload, closes it over tType and
        /// binds it to context as its target, so context must be a Context instance. Example: tType
        /// IFoo and funcType Func&lt;IFoo&gt; give a delegate that calls
        /// context.Resolve&lt;IFoo&gt;().
        /// </summary>
        private object GetFuncOfT(Type funcType, Type tType, IContextInner context) =>
            typeof(Context).GetMethod(nameof(Resolve), Array.Empty<Type>()).MakeGenericMethod(tType).CreateDelegate(funcType, context);

        private bool TryResolveLazy(ResolutionContext resolutionContext, out object instance)
        {
            instance = null;

            var type = resolutionContext.Type;

            // Is generic type?
            if (!type.IsConstructedGenericType)
            {
                return false;
            }

            // Is Lazy<>?
            if (type.GetGenericTypeDefinition() != typeof(Lazy<>))
            {
                return false;
            }

            var arg = type.GetGenericArguments()[0];
            var lazyType = typeof(Lazy<>).MakeGenericType(arg);
            var funcType = typeof(Func<>).MakeGenericType(arg);
            var constructor = lazyType.GetConstructor(new[] { funcType });

            // Lazy<T> calls the Func only on the first Value access and keeps that result, so even
            // a transient dependency is built at most once per Lazy.
            instance = constructor.Invoke(new[] { GetFuncOfT(funcType, arg, resolutionContext.Context) });
            return true;
        }

        private bool TryResolveIEnumerable(ResolutionContext resolutionContext, out object instance)
		{
            // Transient registrations always count as unresolved, so each enumeration gets fresh
            // instances; any other registration is skipped when the given cache already holds an
            // instance from it.
            bool AlreadyResolved(IRegistration registration, List<(IRegistration registration, ResolvedInfo resolvedInfo)> resolvedInfos)
            {
                if (registration.LifetimeScope == LifetimeScope.Transient)
                {
                    return false;
                }

                foreach (var info in resolvedInfos)
                {
                    if (ReferenceEquals(info.registration, registration))
                    {
                        return true;
                    }
                }

                return false;
            }

            instance = null;

            var type = resolutionContext.Type;

            // Is generic type?
            if (!type.IsConstructedGenericType)
			{
                return false;
			}

            // Is IEnumerable<>?
            if (type.GetGenericTypeDefinition() != typeof(IEnumerable<>))
			{
                return false;
			}

            var genericType = type.GetGenericArguments()[0];

            // Prepare resolution
            var listType = typeof(List<>).MakeGenericType(genericType);
            // A List<T> of the element type is filled through reflected Add and AddRange because T
            // is known only at run time; the arguments array is reused for every call.
            var list = Activator.CreateInstance(listType);
            var add = listType.GetMethod("Add");
            var addRange = listType.GetMethod("AddRange");
            var arguments = new object[1];

            //Resolve exist implementations 
            if (_resolvedImplementations.TryGetValue(genericType, out var resolvedInfos))
            {
                foreach (var (registration, resolvedInfo) in resolvedInfos)
                {
                    // A cached instance is reused only if it is a singleton or this context is the
                    // requester, the same rule that TryGetFromExistImplementations applies.
                    if (resolvedInfo.LifetimeScope == LifetimeScope.Singleton
                        || ReferenceEquals(resolutionContext.Context, this))
                    {
                        arguments[0] = resolvedInfo.Instance;
                        add.Invoke(list, arguments);
                    }
                }
            }
            else
            {
                // This list is not stored in the dictionary; it only gives AlreadyResolved an
                // empty list to check.
                resolvedInfos = new List<(IRegistration registration, ResolvedInfo resolvedInfo)>();
            }

            // A scoped instance is cached in the context that asked (see TryResolveWithRegistration),
            // which has listed it already.
            var requesterInfos = resolvedInfos;
            if (!ReferenceEquals(resolutionContext.Context, this)
                && !((Context)resolutionContext.Context)._resolvedImplementations.TryGetValue(genericType, out requesterInfos))
            {
                requesterInfos = new List<(IRegistration registration, ResolvedInfo resolvedInfo)>();
            }

            // Resolve new implementations
            var context = new ResolutionContext(genericType, resolutionContext.Context, resolutionContext.OnActivatedActions);
            // Example: with a cached singleton A and a transient B for T, A was listed above, A's
            // registration is skipped here and B is built fresh, giving [A, B] before the parent's
            // items.
            foreach (var registration in _registrations)
            {
                // Singletons are cached where they are registered, so their check uses this
                // context's list; scoped instances live in the requester, so their check uses that
                // list.
                if (AlreadyResolved(registration, registration.LifetimeScope == LifetimeScope.Singleton ? resolvedInfos : requesterInfos))
                {
                    continue;
                }

                // A matching registration that fails throws out of this loop; registrations that
                // do not match are simply skipped.
                if (TryResolveWithRegistration(registration, context, out instance))
                {
                    arguments[0] = instance;
                    add.Invoke(list, arguments);
                }
            }

            // Try resolve from parent
            if (_parentContext != null
                && _parentContext.TryResolve(new ResolutionContext(resolutionContext.Type, resolutionContext.Context, resolutionContext.OnActivatedActions), out var parentInstance))
            {
                // The parent answers the same IEnumerable<T> request for the same requester, and
                // its items are appended after this context's items.
                arguments[0] = parentInstance;
                addRange.Invoke(list, arguments);
            }

            instance = list;
            // Always succeeds: when nothing matches, the result is an empty list rather than a
            // missing dependency.
            return true;
        }

        private bool TryResolveType(ResolutionContext resolutionContext, out object instance)
		{
            // The cache is checked first, so singletons and the requester's scoped instances are
            // reused instead of being rebuilt.
            if (TryGetFromExistImplementations(resolutionContext, out instance))
            {
                return true;
            }

			// Registrations are searched in array order and the first one that can build the type
			// wins; ContextBuilder puts the most recent registration first.
			foreach (var registration in _registrations)
            {
                if (TryResolveWithRegistration(registration, resolutionContext, out instance))
                {
                    return true;
                }
            }

            instance = null;
            return false;
        }

        private bool TryGetFromExistImplementations(ResolutionContext resolutionContext, out object instance)
        {
            // Try to get already resolved type
            if (_resolvedImplementations.TryGetValue(resolutionContext.Type, out var resolvedInfos))
            {
                // The instance of the newest registration here that can build the type, the one that
                // Resolve picks; with none here (Scoped instances of a parent's registrations), the
                // first cached, since instances are cached newest registration first.
                var newest = Array.Find(_registrations, r => r.CouldResolveType(resolutionContext.Type));
                // When nothing cached comes from that registration, Find returns the default
                // tuple, whose registration is null, and the check below fails.
                var cached = resolvedInfos.Find(i => newest == null || ReferenceEquals(i.registration, newest));
                instance = cached.resolvedInfo.Instance;

                // A scoped instance cached here is not handed to a child context that requests it;
                // the child builds and caches its own.
                if (cached.registration != null && (cached.resolvedInfo.LifetimeScope == LifetimeScope.Singleton
                    || ReferenceEquals(resolutionContext.Context, this)))
                {
                    return true;
                }
            }

            instance = null;
            return false;
        }

        private bool TryResolveWithRegistration(IRegistration registration, ResolutionContext resolutionContext, out object instance)
        {
            if (!registration.CouldResolveType(resolutionContext.Type))
            {
                instance = null;
                return false;
            }

            // Singletons are built with this context as the requester, so their dependencies come
            // from this context and its parents, never from a child that asked first.
            var resolvedInfo = registration.Resolve(registration.LifetimeScope != LifetimeScope.Singleton
                                                    ? resolutionContext
                                                    : new ResolutionContext(resolutionContext.Type, this, resolutionContext.OnActivatedActions));

            // The owner caches the instance and disposes it: the registering context for
            // singletons, the requester otherwise.
            var owningContext = registration.LifetimeScope != LifetimeScope.Singleton
                                ? resolutionContext.Context 
                                : this;

            if (resolvedInfo.OnActivated != null)
            {
                // The callback is queued rather than run, so it fires only after the outermost
                // Resolve finishes.
                resolutionContext.OnActivatedActions.Add((c) => resolvedInfo.OnActivated(c, resolvedInfo.Instance));
            }

            TrackInstance(registration, resolvedInfo, owningContext);

            instance = resolvedInfo.Instance;
            return true;

            // Private local methods

            void TrackInstance(IRegistration registration, ResolvedInfo resolvedInfo, IContextInner owningContext) 
            {
                // Transient results are not cached, but the step below still takes ownership of
                // them, so disposable transients are disposed with their owner.
                if (registration.LifetimeScope != LifetimeScope.Transient)
                {
                    owningContext.AddResolvedImplementations(registration, resolvedInfo);
                }

                // Instance registrations are excluded because their container-owned objects were
                // already tracked at construction.
                if (!(registration is IInstanceRegistration))
                {
                    owningContext.TakeOwnership(resolvedInfo.Instance);
                }
            }
        }

        /// <summary>
        /// Adds the result under every service type it implements, appending when the key already
        /// exists. Example: a result implementing IA and IB is reachable from both keys and shares
        /// one instance.
        /// </summary>
        public void AddResolvedImplementations(IRegistration registration, ResolvedInfo resolvedInfo)
        {
            foreach (var type in resolvedInfo.ImplementedTypes)
            {
                if (_resolvedImplementations.TryGetValue(type, out var registrations))
                {
                    registrations.Add((registration, resolvedInfo));
                }
                else
                {
                    _resolvedImplementations.Add(type, new List<(IRegistration registration, ResolvedInfo resolvedInfo)>
                    {
                        (registration, resolvedInfo)
                    });
                }
            }
        }

        public void TakeOwnership(object instance)
        {
            if (instance is IDisposable disposable)
            {
                _scopeLifetimeObjects.Add(disposable);
            }
        }

        /// <summary>
        /// Objects are disposed in the order they were tracked. A dependency that this context owns
        /// and that was created while resolving a constructor's arguments is therefore disposed
        /// before the object that received it. The list is not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (var disposable in _scopeLifetimeObjects)
            {
                disposable.Dispose();
            }
        }
    }
}
