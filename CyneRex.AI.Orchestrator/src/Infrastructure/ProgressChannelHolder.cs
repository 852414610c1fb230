/*
 * Mutable slot for a session's progress channel, read by its tool-logging filter.
 */
using Microsoft.SemanticKernel;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

public sealed class ProgressChannelHolder
{
    public IProgressChannel Current { get; set; }
}
