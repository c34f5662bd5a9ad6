namespace VALROVIA.NumberSentenceToSpeech
{
    /// <summary>
    /// How a word ends in speech; the names are also the clip folder names.
    /// </summary>
    public enum Option
    {
        BASE,
        WIN,
        LIAISON,
        MATH,
        TIME
    }
}
