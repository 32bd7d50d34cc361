namespace GenerateTool
{
    public enum ConstName
    {
          /// <summary>
          /// Each member's name is used as the configuration key.
          /// </summary>
          Host,
          /// <summary>
          /// Root address of the authorization service, read from appSettings.
          /// </summary>
          授权服务器
    }
}
