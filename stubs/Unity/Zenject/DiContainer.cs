// Stand-in for Zenject's DiContainer: a working dependency-injection container written from what
// the scripts call (bindings by contract, constructor and member injection, conditions, scopes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenject
{
    public class DiContainer
    {
        private readonly List<Binding> bindings = new List<Binding>();
        private readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();
        private readonly List<object> created = new List<object>();

        public DiContainer(DiContainer parent = null)
        {
            ParentContainer = parent;
        }

        public DiContainer ParentContainer { get; }

        // ---- binding ----

        public ConcreteBinderGeneric<TContract> Bind<TContract>() => new ConcreteBinderGeneric<TContract>(Add(typeof(TContract)));

        public ConcreteBinderNonGeneric Bind(params Type[] contracts) => new ConcreteBinderNonGeneric(Add(contracts));

        public FactoryBinder<TParam1, TValue, TFactory> BindFactory<TParam1, TValue, TFactory>() where TFactory : PlaceholderFactory<TParam1, TValue>, new()
            => new FactoryBinder<TParam1, TValue, TFactory>(this);

        public ScopeConcreteIdArgConditionCopyNonLazyBinder BindInstance<TContract>(TContract instance)
        {
            var binding = Add(typeof(TContract));
            binding.Instance = instance;
            binding.HasInstance = true;
            return new ScopeConcreteIdArgConditionCopyNonLazyBinder(binding);
        }

        public FromBinderNonGeneric BindInterfacesTo<T>() => BindInterfacesTo(typeof(T));

        public FromBinderNonGeneric BindInterfacesTo(Type type)
        {
            var binding = Add(type.GetInterfaces());
            binding.ConcreteType = type;
            return new FromBinderNonGeneric(binding);
        }

        public FromBinderNonGeneric BindInterfacesAndSelfTo<T>() => BindInterfacesAndSelfTo(typeof(T));

        public FromBinderNonGeneric BindInterfacesAndSelfTo(Type type)
        {
            var binding = Add(type.GetInterfaces().Append(type).ToArray());
            binding.ConcreteType = type;
            return new FromBinderNonGeneric(binding);
        }

        private Binding Add(params Type[] contracts)
        {
            var binding = new Binding(this, contracts);
            bindings.Add(binding);
            return binding;
        }

        public bool HasBinding<TContract>() => HasBinding(typeof(TContract));

        public bool HasBinding(Type contract) => Matching(contract, null).Any() || (ParentContainer?.HasBinding(contract) ?? false);

        // ---- resolving ----

        public TContract Resolve<TContract>() => (TContract)Resolve(typeof(TContract));

        public object Resolve(Type contract)
        {
            if (!TryResolve(contract, null, out var value))
                throw new ZenjectException("Unable to resolve '" + contract.Name + "'");
            return value;
        }

        public List<TContract> ResolveAll<TContract>() => ResolveAll(typeof(TContract), null).Cast<TContract>().ToList();

        internal IList ResolveAll(Type contract, Type injectedInto)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(contract));
            foreach (var binding in Matching(contract, injectedInto).ToList())
                list.Add(binding.Get());
            // The parent is searched only when this container has no match, so local bindings hide
            // inherited ones; Zenject's ResolveAll instead joins the matches of this container and
            // its ancestors.
            if (list.Count == 0 && ParentContainer != null)
                return ParentContainer.ResolveAll(contract, injectedInto);
            return list;
        }

        internal bool TryResolve(Type contract, Type injectedInto, out object value)
        {
            if (contract == typeof(DiContainer))
            {
                value = this;
                return true;
            }
            // When several bindings match, the first one added is returned; Zenject instead throws
            // when more than one binding in the same container matches a single-value resolve.
            var binding = Matching(contract, injectedInto).FirstOrDefault();
            if (binding != null)
            {
                value = binding.Get();
                return true;
            }
            if (ParentContainer != null)
                return ParentContainer.TryResolve(contract, injectedInto, out value);
            value = null;
            return false;
        }

        private IEnumerable<Binding> Matching(Type contract, Type injectedInto)
            => bindings.Where(b => b.Contracts.Contains(contract) && (b.InjectedInto == null || (injectedInto != null && b.InjectedInto.Any(t => t.IsAssignableFrom(injectedInto)))));

        // ---- creating and injecting ----

        public T Instantiate<T>(IEnumerable<object> extraArgs = null) => (T)Instantiate(typeof(T), extraArgs);

        public object Instantiate(Type type, IEnumerable<object> extraArgs = null)
        {
            var args = (extraArgs ?? Enumerable.Empty<object>()).ToList();
            var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetCustomAttribute<InjectAttribute>() != null)
                .ThenByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            object instance;
            if (constructor == null)
                instance = Activator.CreateInstance(type, true);
            else
                instance = constructor.Invoke(constructor.GetParameters().Select(p => ResolveParameter(p.ParameterType, p.Name, type, args, p.HasDefaultValue, p.HasDefaultValue ? p.DefaultValue : null)).ToArray());
            Inject(instance, args);
            return instance;
        }

        public void Inject(object injectable) => Inject(injectable, Enumerable.Empty<object>());

        public void Inject(object injectable, IEnumerable<object> extraArgs)
        {
            var args = extraArgs.ToList();
            var type = injectable.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(flags))
                {
                    var optional = field.IsDefined(typeof(InjectOptionalAttribute), true);
                    if (!optional && !field.IsDefined(typeof(InjectAttribute), true)) continue;
                    var value = ResolveParameter(field.FieldType, field.Name, type, args, optional, field.GetValue(injectable));
                    field.SetValue(injectable, value);
                }
                foreach (var property in t.GetProperties(flags))
                {
                    var optional = property.IsDefined(typeof(InjectOptionalAttribute), true);
                    if (!optional && !property.IsDefined(typeof(InjectAttribute), true)) continue;
                    property.SetValue(injectable, ResolveParameter(property.PropertyType, property.Name, type, args, optional, property.GetValue(injectable)));
                }
            }
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var method in t.GetMethods(flags).Where(m => m.IsDefined(typeof(InjectAttribute), true)))
                    method.Invoke(injectable, method.GetParameters().Select(p => ResolveParameter(p.ParameterType, p.Name, type, args, p.HasDefaultValue, p.HasDefaultValue ? p.DefaultValue : null)).ToArray());
        }

        private object ResolveParameter(Type type, string name, Type injectedInto, List<object> args, bool optional, object fallback)
        {
            var arg = args.FirstOrDefault(a => a != null && type.IsInstanceOfType(a));
            if (arg != null)
            {
                args.Remove(arg);
                return arg;
            }
            if (TryResolve(type, injectedInto, out var value))
                return value;
            var element = EnumerableElement(type);
            if (element != null)
            {
                var all = ResolveAll(element, injectedInto);
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, all.Count);
                    all.CopyTo(array, 0);
                    return array;
                }
                return all;
            }
            if (optional)
                return fallback;
            throw new ZenjectException("Unable to resolve '" + type.Name + "' for '" + name + "' while building '" + injectedInto?.Name + "'");
        }

        private static Type EnumerableElement(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (!type.IsGenericType) return null;
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(IEnumerable<>) || definition == typeof(List<>) || definition == typeof(IList<>) || definition == typeof(IReadOnlyList<>))
                return type.GetGenericArguments()[0];
            return null;
        }

        // ---- what the container's owner runs ----

        /// <summary>Creates the instances of NonLazy bindings.</summary>
        public void ResolveRoots()
        {
            foreach (var binding in bindings.Where(b => b.NonLazy).ToList())
                binding.Get();
        }

        internal object GetSingleton(Binding binding, Func<object> create)
        {
            var key = binding.ConcreteType ?? binding.Contracts[0];
            if (!singletons.TryGetValue(key, out var value))
            {
                value = create();
                singletons[key] = value;
            }
            return value;
        }

        internal object Create(Binding binding)
        {
            var value = Instantiate(binding.ConcreteType, binding.Arguments);
            lock (created) created.Add(value);
            return value;
        }

        /// <summary>The objects this container built, in the order it built them, first the bound instances.</summary>
        public IEnumerable<object> AllInstances
            => bindings.Where(b => b.HasInstance).Select(b => b.Instance).Concat(created).Where(o => o != null).Distinct().ToList();
    }

    public class ZenjectException : Exception
    {
        public ZenjectException(string message) : base(message)
        {
        }
    }
}
