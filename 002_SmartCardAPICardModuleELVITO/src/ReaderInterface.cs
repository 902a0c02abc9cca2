namespace SmartCardAPI.CardModule.ELVITO
{
    /// <summary>
    /// Helper class to know if a reader is contact or contactless.
    ///     All readers (interfaces) must be defined for this class to serve its
    ///     purpose.
    /// </summary>
    public static class ReaderInterface
    {
        /// <summary>
        /// Check if a reader is contactess by comparing the readerName to a
        ///     list of keywords.
        ///     If the readerName does not contain any keyword, false will
        ///     be returned.
        /// </summary>
        public static bool IsContactless(string readerName)
        {
            // Matching is by substring on the upper-cased name. The first matching rule decides,
            // and a name matching none returns false.
            bool isContactless = false;

            // A null readerName throws here.
            string readerNameUpper = readerName.ToUpper();

            //State A and B: contact and contactless readers
            if (readerNameUpper.Contains("CONTACT"))
            {
                if (readerNameUpper.Contains("CONTACTLESS"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("IST") && readerNameUpper.Contains("CR20"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("RFID"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("READER") && readerNameUpper.Contains("RFID") ||
                         readerNameUpper.Contains("IST") && readerNameUpper.Contains("CR20"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("LTR") || readerNameUpper.Contains("CR20"))
                {
                    // Here a bare LTR or CR20 is enough. In the else branch CR20 also needs DUAL.
                    isContactless = true;
                }
            }

            //State C: Dual-interface (Contact & Contactless) readers
            else
            {
                if (readerNameUpper.Contains("DUAL") && readerNameUpper.Contains("CR20"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("SCR33X"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("LTR"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("SCR35X"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("CL15"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("ARK"))
                {
                    isContactless = true;
                }
                else if (readerNameUpper.Contains("DUAL"))
                {
                    // DUAL alone is not enough; PICC or NFC must also appear. DUAL with CR20 was
                    // already matched above.
                    if (readerNameUpper.Contains("PICC") || readerNameUpper.Contains("NFC"))
                    {
                        isContactless = true;
                    }
                }
                else if (readerNameUpper.Contains("JCOP3"))
                {
                    isContactless = true;
                }
            }   // if-elseif(s)

            return isContactless;
        }   // END IsContactless()
    } //ReaderInterface class
}
