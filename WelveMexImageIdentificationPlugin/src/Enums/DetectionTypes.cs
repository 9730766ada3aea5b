namespace WelveMex.ImageIdentificationPlugin.Enums
{
    /// <summary>
    /// Тип обнаружения рамки
    /// </summary>
    public enum DetectionTypes
    {
        /// <summary>
        /// ведение фиксированных координат
        /// </summary>
        Coordinate,
        /// <summary>
        ///  определение варнинга и ведение координат рамки + доп. инфо.
        /// </summary>
        Detection,
    }
}
