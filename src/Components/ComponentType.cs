namespace CalvaVo.Components
{
    /// <summary>
    /// In the order of ComponentFactory's creation functions.
    /// </summary>
    public enum ComponentType
    {
        Transform
    }
}
