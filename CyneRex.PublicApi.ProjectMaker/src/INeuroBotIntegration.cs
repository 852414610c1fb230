using System.Threading.Tasks;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker
{
    /// <summary>
    /// The ProjectMaker operations of the PublicApi that the MCP tools call, one method per operation.
    /// A failed call faults its task with the PublicApi's error.
    /// </summary>
    public interface INeuroBotIntegration
    {
        Task<GetCodeApiResult> GetCodeApi(GetCodeApiInput input);

        Task DebugStep(DebugStepInput input);
        Task DebugRun(DebugRunInput input);
        Task DebugPause(DebugPauseInput input);
        Task<DebugStatusResult> GetDebugStatus();

        Task<GetGacReferencesResult> GetGacReferences();
        Task<SetGacReferencesResult> SetGacReferences(SetGacReferencesInput input);

        Task<GetGoogleSpreadsheetsResult> GetGoogleSpreadsheets();
        Task<BatchItemsResult> AddGoogleSpreadsheets(AddGoogleSpreadsheetsInput input);
        Task<BatchItemsResult> UpdateGoogleSpreadsheets(UpdateGoogleSpreadsheetsInput input);
        Task<BatchItemsResult> RemoveGoogleSpreadsheets(RemoveGoogleSpreadsheetsInput input);

        Task<GetInputSettingsResult> GetInputSettings();
        Task<AddInputSettingsResult> AddInputSettings(AddInputSettingsInput input);
        Task<UpdateInputSettingsResult> UpdateInputSettings(UpdateInputSettingsInput input);
        Task<RemoveInputSettingsResult> RemoveInputSettings(RemoveInputSettingsInput input);
        Task<ReorderInputSettingsResult> ReorderInputSettings(ReorderInputSettingsInput input);
        Task<RemoveInputSettingsBlockResult> RemoveInputSettingsBlock(RemoveInputSettingsBlockInput input);

        Task<GetLayoutResult> GetLayout();
        Task<SetGroupPositionResult> SetGroupPosition(SetGroupPositionInput input);
        Task<SetLayoutResult> SetLayout(SetLayoutInput input);
        Task<CopyGroupResult> CopyGroup(CopyGroupInput input);
    }
}
