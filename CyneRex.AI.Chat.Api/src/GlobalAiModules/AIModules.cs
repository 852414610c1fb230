using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CyneRex.AI.Abstracts.Interfaces;

namespace CyneRex.GlobalAiModules
{
    /// <summary>
    /// The process-wide registry of AI modules, named by their file name without extension. The
    /// host adds the modules it built.
    /// </summary>
    public sealed class AIModules
    {
        private sealed class Entry
        {
            public string Name;
            public IAIService Module;
        }

        public static AIModules Instance { get; } = new AIModules();

        private readonly ConcurrentDictionary<string, Entry> _modules = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds or replaces the module of that name.</summary>
        public void Add(string name, IAIService module)
        {
            _modules[name] = new Entry { Name = name, Module = module };
        }

        /// <summary>Null for a null or unknown name.</summary>
        public IAIService FindModuleByName(string name)
        {
            return name != null && _modules.TryGetValue(name, out var entry) ? entry.Module : null;
        }

        public List<string> GetFileNameModulesWithoutExtension()
        {
            return _modules.Values.Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>False: the host adds no custom modules.</summary>
        public bool IsCustomModule(string name)
        {
            return false;
        }

        /// <summary>False: the host adds no module as read-only.</summary>
        public bool IsBuiltInReadOnlyModule(string name)
        {
            return false;
        }
    }
}
