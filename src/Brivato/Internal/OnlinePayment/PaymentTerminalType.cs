namespace Brivato.Internal.OnlinePayment
{
    internal enum PaymentTerminalType
    {
        /// <summary>
        /// Auto is 0, the default of the enum, so an unset value means automatic choice rather than
        /// a concrete terminal.
        /// </summary>
        Auto = 0,
        /// <summary>
        /// No terminal: the value a configuration without a device holds.
        /// </summary>
        NON = Auto,
        /// <summary>
        /// ECRCommX takes the value of Ingenico, so both names stand for 1 and parsing or printing
        /// the value 1 may yield either name; keep them equal if either changes.
        /// </summary>
        ECRCommX = Ingenico,
        /// <summary>
        /// Implementation names the class that serves this terminal kind and Configure names its
        /// settings form; a member without Configure, such as Emulator, offers no configuration
        /// form.
        /// </summary>
        [Implementation(typeof(VeriFoneTerminal))]
        [Configure(typeof(VerifoneConfigForm))]
        VeriFone = 2,
        /// <summary>
        /// Ingenico shares its numeric value with ECRCommX, so code switching on the value cannot
        /// tell the two apart.
        /// </summary>
        [Implementation(typeof(ECRCommX))]
        [Configure(typeof(ECRCommXConfigForm))]
        Ingenico = 1,
        /// <summary>
        /// The large value keeps the emulator apart from the numbering of real terminal kinds.
        /// </summary>
        [Implementation(typeof(Emulator))]
        Emulator = 1000000
    }
}
