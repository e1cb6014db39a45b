/*
 * Ninject parameter named "upgrade" that carries an old and a new Version into a resolution. It
 * resolves to itself, and because it is inheritable it also reaches the nested requests made while
 * building the requested object.
 */
using Ninject.Parameters;
using Ninject.Planning.Targets;
using System;

namespace miriDor.Controller.Upgrade
{
    class UpgradeParameter : IParameter
    {
        #region IParameter Members

        public object GetValue(Ninject.Activation.IContext context, ITarget target)
        {
            return this;
        }

        public string Name
        {
            get { return "upgrade"; }
        }

        public bool ShouldInherit
        {
            get { return true; }
        }

        #endregion

        #region IEquatable<IParameter> Members

        public bool Equals(IParameter other)
        {
            // Equality ignores the versions, so any two UpgradeParameter instances count as equal.
            return other != null && other.GetType() == this.GetType() && other.Name == this.Name;
        }

        #endregion

        public Version OldVersion { get; set; }
        public Version NewVersion { get; set; }
    }
}
