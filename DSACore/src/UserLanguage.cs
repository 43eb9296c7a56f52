namespace DSACore
{
    /// <summary>
    /// The languages that DSA supports, in the order of LanguageSetting.
    /// </summary>
    public enum UserLanguage
    {
        /// <summary>
        /// The numbers must keep matching the LanguageSetting order, so add new values after ZhTw.
        /// </summary>
        En = 0,
        Fr = 1,
        De = 2,
        Es = 3,
        It = 4,
        PtBr = 5,
        Ja = 6,
        Ru = 7,
        Ko = 8,
        ZhCn = 9,
        ZhTw = 10
    }
}
