// Stand-in for Zenject's binding statements (Bind<T>().To<U>().AsSingle()...).
using System;
using System.Collections.Generic;

namespace Zenject
{
    internal class Binding
    {
        private readonly DiContainer container;

        public Binding(DiContainer container, Type[] contracts)
        {
            this.container = container;
            Contracts = contracts;
        }

        public Type[] Contracts { get; }
        public Type ConcreteType;
        public object Instance;
        public bool HasInstance;
        public bool Single;
        public bool NonLazy;
        public Type[] InjectedInto;
        public List<object> Arguments = new List<object>();

        public object Get()
        {
            if (HasInstance) return Instance;
            if (ConcreteType == null) ConcreteType = Contracts[0];
            return Single ? container.GetSingleton(this, () => container.Create(this)) : container.Create(this);
        }
    }

    public class ConditionCopyNonLazyBinder
    {
        internal readonly Binding binding;

        internal ConditionCopyNonLazyBinder(Binding binding)
        {
            this.binding = binding;
        }

        public ConditionCopyNonLazyBinder WhenInjectedInto<T>() => WhenInjectedInto(typeof(T));

        public ConditionCopyNonLazyBinder WhenInjectedInto(params Type[] targets)
        {
            binding.InjectedInto = targets;
            return this;
        }

        public ConditionCopyNonLazyBinder NonLazy()
        {
            binding.NonLazy = true;
            return this;
        }
    }

    public class ArgConditionCopyNonLazyBinder : ConditionCopyNonLazyBinder
    {
        internal ArgConditionCopyNonLazyBinder(Binding binding) : base(binding)
        {
        }

        public ConditionCopyNonLazyBinder WithArguments(params object[] args)
        {
            binding.Arguments.AddRange(args);
            return this;
        }
    }

    public class ScopeConcreteIdArgConditionCopyNonLazyBinder : ArgConditionCopyNonLazyBinder
    {
        internal ScopeConcreteIdArgConditionCopyNonLazyBinder(Binding binding) : base(binding)
        {
        }

        /// <summary>
        /// Zenject's AsSingle returns a binder that also offers WithConcreteId, but here only
        /// arguments and conditions can follow. This stub also has no AsTransient or AsCached.
        /// </summary>
        public ArgConditionCopyNonLazyBinder AsSingle()
        {
            binding.Single = true;
            return this;
        }
    }

    public class FromBinderNonGeneric : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal FromBinderNonGeneric(Binding binding) : base(binding)
        {
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(object instance)
        {
            binding.Instance = instance;
            binding.HasInstance = true;
            return this;
        }
    }

    public class FromBinderGeneric<TContract> : ScopeConcreteIdArgConditionCopyNonLazyBinder
    {
        internal FromBinderGeneric(Binding binding) : base(binding)
        {
        }

        public ScopeConcreteIdArgConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            binding.Instance = instance;
            binding.HasInstance = true;
            return this;
        }
    }

    public class ConcreteBinderGeneric<TContract> : FromBinderGeneric<TContract>
    {
        internal ConcreteBinderGeneric(Binding binding) : base(binding)
        {
        }

        public FromBinderGeneric<TConcrete> To<TConcrete>() where TConcrete : TContract
        {
            binding.ConcreteType = typeof(TConcrete);
            return new FromBinderGeneric<TConcrete>(binding);
        }
    }

    public class ConcreteBinderNonGeneric : FromBinderNonGeneric
    {
        internal ConcreteBinderNonGeneric(Binding binding) : base(binding)
        {
        }

        public FromBinderNonGeneric To(Type concrete)
        {
            binding.ConcreteType = concrete;
            return this;
        }
    }
}
