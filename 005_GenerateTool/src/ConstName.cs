namespace GenerateTool
{
    public enum ConstName
    {
          /// <summary>
          /// Each member's name is used as the configuration key.
          /// </summary>
          Host
    }
}
