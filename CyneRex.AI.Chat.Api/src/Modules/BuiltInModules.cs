using Microsoft.Extensions.Options;
using CyneRex.CommonAiLibrary;

// The built-in AI modules. Each reads its settings (endpoint, token, factory models) from the
// named options of its own name, which the host fills from its settings.

namespace CyneRex.OpenAi
{
    public sealed class OpenAI : CommonAIModule
    {
        public OpenAI(IOptionsMonitor<CommonAIConfigurator> options) : base(options.Get(nameof(OpenAI))) { }
    }
}

namespace CyneRex.Claude
{
    public sealed class Claude : CommonAIModule
    {
        public Claude(IOptionsMonitor<CommonAIConfigurator> options) : base(options.Get(nameof(Claude))) { }
    }
}

namespace CyneRex.DeepSeek
{
    public sealed class DeepSeek : CommonAIModule
    {
        public DeepSeek(IOptionsMonitor<CommonAIConfigurator> options) : base(options.Get(nameof(DeepSeek))) { }
    }
}

namespace CyneRex.Gemini
{
    public sealed class Gemini : CommonAIModule
    {
        public Gemini(IOptionsMonitor<CommonAIConfigurator> options) : base(options.Get(nameof(Gemini))) { }
    }
}

namespace CyneRex.PerplexitySonar
{
    public sealed class PerplexitySonar : CommonAIModule
    {
        public PerplexitySonar(IOptionsMonitor<CommonAIConfigurator> options) : base(options.Get(nameof(PerplexitySonar))) { }
    }
}
