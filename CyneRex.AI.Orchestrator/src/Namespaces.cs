// Namespaces the sources import that hold nothing of this assembly's own.
namespace CyneRex.AI.Orchestrator.Http.Models { }
namespace CyneRex.AI.Orchestrator.Plugins.Web { }
namespace CyneRex.AI.Orchestrator.Pipeline { }
