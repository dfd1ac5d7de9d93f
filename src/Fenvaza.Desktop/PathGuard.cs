/*
 * Holds three small helpers: a value that each async flow can override for itself, a locked set of
 * paths that counts repeated additions, and a module initializer that sets two .NET path switches
 * before other code in the assembly runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Fenvaza.Desktop
{
    // Um valor com uma substituição própria de cada fluxo assíncrono:
    // quem não a definiu vê o valor de base.
    internal sealed class OverridableValue<T>
    {
        T _fallback;
        /// <summary>
        /// The box lets a stored default such as 0 or false count as an override, while no box
        /// means none is set.
        /// </summary>
        readonly AsyncLocal<StrongBox<T>> _override;

        public OverridableValue(T fallback)
        {
            _fallback = fallback;
            _override = new AsyncLocal<StrongBox<T>>();
        }

        public T Value
        {
            get
            {
                var held = _override.Value;
                return held != null ? held.Value : _fallback;
            }
        }

        public void Use(T value)
        {
            // The override flows into async work started after this call but not back to the
            // caller; null clears it for reference types.
            _override.Value = value == null ? null : new StrongBox<T>(value);
        }
    }

    // Caminhos com contagem: duas adições do mesmo caminho precisam de duas
    // remoções para o tirar.
    public sealed class PathSet
    {
        readonly object _sync = new object();
        /// <summary>
        /// Paths are compared ignoring case, so "C:\A" and "c:\a" share one count.
        /// </summary>
        readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public void Add(string path)
        {
            lock (_sync)
            {
                int count;
                // For example, two Adds give a count of 2, and one Remove leaves the path
                // contained.
                _counts[path] = _counts.TryGetValue(path, out count) ? count + 1 : 1;
            }
        }

        public void Remove(string path)
        {
            lock (_sync)
            {
                int count;
                // Removing a path that is not present does nothing.
                if (!_counts.TryGetValue(path, out count)) return;
                if (count <= 1) _counts.Remove(path);
                else _counts[path] = count - 1;
            }
        }

        public bool Contains(string path)
        {
            lock (_sync) return _counts.ContainsKey(path);
        }

        public void Clear()
        {
            // Drops every path at once, whatever the counts.
            lock (_sync) _counts.Clear();
        }
    }

    internal static class PathSwitches
    {
        internal const string LegacyPathHandling = "Switch.System.IO.UseLegacyPathHandling";
        internal const string BlockLongPaths = "Switch.System.IO.BlockLongPaths";

        /// <summary>
        /// Runs when the module loads, ahead of any other code in the assembly that reads these
        /// switches.
        /// </summary>
        [ModuleInitializer]
        internal static void Apply()
        {
            // Liga o tratamento de caminhos longos do .NET Framework.
            AppContext.SetSwitch(LegacyPathHandling, false);
            AppContext.SetSwitch(BlockLongPaths, false);
        }
    }
}
