namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>
    /// One option of an InputSetting's value list; <see cref="Label"/> is null or empty when the list is unlabelled.
    /// </summary>
    public class InputSettingValue
    {
        public string Label { get; set; }

        public string Value { get; set; }
    }
}
