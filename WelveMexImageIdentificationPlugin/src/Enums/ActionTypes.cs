namespace WelveMex.ImageIdentificationPlugin.Enums
{
    /// <summary>
    /// Действия действия, поставить, изменить значение переменной
    /// </summary>
    public enum ActionTypes
    {
        /// <summary>
        /// действие, клик
        /// </summary>
        Click,
        /// <summary>
        /// действие, двойной клик
        /// </summary>
        DoubleClick,
        /// <summary>
        /// поставить значение переменной
        /// </summary>
        Variable,
        /// <summary>
        /// пауза
        /// </summary>
        Pause,
    }
}
