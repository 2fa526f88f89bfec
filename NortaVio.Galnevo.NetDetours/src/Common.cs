using System;

namespace NortaVio.Galnevo.NetDetours
{
    #region Enumerations

    /// <summary>
    /// The facility fills the bits just above the low 16. OR-ing it with a LogPrefix and adding a
    /// small ordinal gives one DetourInfoCode. For example, Error 0xC0004000 | InitClr 0x01010000
    /// gives 0xC1014000.
    /// </summary>
    public enum LogFacility {
        None = 0,
        InitClr = unchecked((int)0x01010000),
        RuntimeClr = unchecked((int)0x01020000),
        InitManaged = unchecked((int)0x01030000),
        RuntimeManaged = unchecked((int)0x01040000),
    }

    /// <summary>
    /// The top two bits carry severity, and bits 14–15 tell apart prefixes that share them:
    /// Critical/Error, and Info/Verbose/Debug. Any ordinal added to a facility must stay below
    /// 0x4000, or it overlaps those bits.
    /// </summary>
    public enum LogPrefix {
        Success = 0x00000000,       // Successful
        /// <summary>
        /// This shares its top bits with Error and differs from it only in bit 14.
        /// </summary>
        Critical = unchecked((int)0xC0000000),      // Critical failure
        Error = unchecked((int)0xC0004000),      // Error
        Warning = unchecked((int)0x80000000),      // Warning
        /// <summary>
        /// Info, Verbose and Debug all have 0x40000000 on top. A filter on the top bits alone
        /// cannot tell them apart.
        /// </summary>
        Info = unchecked((int)0x40000000),      // Information
        Verbose = unchecked((int)0x40004000),
        Debug = unchecked((int)0x40008000),
    }

    /// <summary>
    /// In C#, + binds tighter than |, so each code is Prefix | (Facility + n). For example,
    /// CriticalStart = 0xC0000000 | 0x01010001 = 0xC1010001. This gives the same value as adding n
    /// after the OR, because the facility's low 16 bits are zero.
    /// </summary>
    public enum DetourInfoCode {
        // Уникальные коды Detour.
        None = 0,

        // Критические ошибки - дефект логики или реализации.

        // Критические ошибки, при которых экземпляр CLR в неопределенном состоянии.
        CriticalInitClr = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitClr),
        /// <summary>
        /// The ordinals count up within one prefix and facility pair. A new code in a group takes
        /// the next free ordinal, so it does not duplicate an existing value.
        /// </summary>
        CriticalStart = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitClr + 1),
        CriticalStartStub20 = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitClr + 2),
        CriticalStartStub20Config = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitClr + 3),
        CriticalManagedDetourStart = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitClr + 4),
        CriticalStartNotCatch = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitClr + 5),

        // Критические ошибки, возникающие в ходе управляемой инициализации.
        CriticalInit = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitManaged),
        CriticalConfig = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitManaged + 1),
        CriticalCrossDomain = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitManaged + 2),
        CriticalMakeOneAssemblyException = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitManaged + 3),
        CriticalLoadAssembly = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitManaged + 4),
        CriticalDetourGroupException = unchecked((int)LogPrefix.Critical | (int)LogFacility.InitManaged + 5),

        // Критические ошибки, возникающие в ходе управляемоего выполнения detour-вызова, выполняемого на стороне управляемого кода.
        CriticalRuntime = unchecked((int)LogPrefix.Critical | (int)LogFacility.RuntimeManaged),
        CriticalOldCalled = unchecked((int)LogPrefix.Critical | (int)LogFacility.RuntimeManaged  + 1),
        CriticalNotImplementedCalled = unchecked((int)LogPrefix.Critical | (int)LogFacility.RuntimeManaged + 2),

        // Некритические ошибки - нарушение логики/реализации при конфигурации или внешних условиях. Дефект логики.

        // Ошибки, возникающие во время инициализации, но не отражающие неопределенность состояния CLR.
        ErrorInitClr = unchecked((int)LogPrefix.Error | (int)LogFacility.InitClr),
        /// <summary>
        /// Error codes add the Error prefix's bit 14 to the value. ErrorFindPattern is therefore
        /// 0xC1014001, not 0xC1010001, and does not clash with CriticalStart.
        /// </summary>
        ErrorFindPattern = unchecked((int)LogPrefix.Error | (int)LogFacility.InitClr + 1),
        ErrorControlRemoveDetour = unchecked((int)LogPrefix.Error | (int)LogFacility.InitClr + 2),

        // Ошибки, возникающие при подготовке управляемого окружения вне тела управляемого Detour.
        ErrorInit = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged),
        ErrorPreStubWorker = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged + 1),
        ErrorOldNotFound = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged + 2),
        ErrorSourceNotFound = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged + 3),
        ErrorParameter = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged + 4),
        ErrorMakeOne = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged + 5),
        ErrorResetNGen = unchecked((int)LogPrefix.Error | (int)LogFacility.InitManaged + 6),

        // Управляемые ошибки, возникающие в ходе detour-вызова, выполняемого на стороне управляемого кода.
        ErrorRuntimeClr = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeClr),
        /// <summary>
        /// Only this group uses the RuntimeClr facility. No other prefix has codes under it here.
        /// </summary>
        ErrorFunctionFail = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeClr + 1),
        ErrorDetourFunctionFail = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeClr + 2),
        ErrorCallNotInitDetour = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeClr + 3),
        ErrorCallArgNull = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeClr + 4),
        ErrorCallArgInvalid = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeClr + 5),
        /// <summary>
        /// This has ordinal zero under RuntimeManaged and Error. It stands as the base value of
        /// that pair, like the other ordinal-zero entries.
        /// </summary>
        ErrorRuntime = unchecked((int)LogPrefix.Error | (int)LogFacility.RuntimeManaged),

        // Информационные ошибки - старт или завершение не критического обработанного действия.

        // Информация об успешной инициализации.
        InfoInit = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged),
        /// <summary>
        /// Info ordinals under InitManaged reuse the numbers 1–6 that Critical and Error also use.
        /// They stay distinct only because their prefix bits differ.
        /// </summary>
        InfoInitDefaultDomain = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged + 1),
        InfoInitDetourAssemblyStart = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged + 2),
        InfoInitDetourAssemblySuccess = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged + 3),
        InfoEventHandler = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged + 4),
        InfoAssemblyDetoured = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged + 5),
        InfoAssemblyDetourInstallSkipped = unchecked((int)LogPrefix.Info | (int)LogFacility.InitManaged + 6),
        InfoRuntime = unchecked((int)LogPrefix.Info | (int)LogFacility.RuntimeManaged),

        // Подробная информация об успешной инициализации (для отладки).
        VerboseInit = unchecked((int)LogPrefix.Verbose | (int)LogFacility.InitManaged),
        VerboseRuntime = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged),

        // Вызов Detour: перехват, игнорирование, расхождение, метод, аргументы.
        Call = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged + 1),

        // Результат вызова: гост, не гост, игнор.
        CallGost = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged + 2),
        CallNotGost = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged + 3),
        CallIgnore = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged + 4),

        // Результат вызова: Старт, победа, линия расхождения разницы, Win32-код, возвращаемое значение, исключение.
        CallSuccess = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged + 5),  // глубокая детализация
        CallSourceError = unchecked((int)LogPrefix.Verbose | (int)LogFacility.RuntimeManaged + 6),

        // Информация для отладки.
        DebugRuntime = unchecked((int)LogPrefix.Debug | (int)LogFacility.RuntimeManaged),
    }

    /// <summary>
    /// Тип источника ненайденного в конфигурированной сборке типа или члена.
    /// </summary>
    public enum NotFoundSource {
        /// <summary>
        /// Не найден указанный тип.
        /// </summary>
        Type,
        /// <summary>
        /// Не найден метод указанного типа.
        /// </summary>
        Method,
        /// <summary>
        /// Не найден конструктор указанного типа.
        /// </summary>
        Constructor,
        /// <summary>
        /// Не найдено поле указанного типа. 
        /// </summary>
        Field,
        /// <summary>
        /// Не найдено свойство указанного типа.
        /// </summary>
        Property,
        /// <summary>
        /// Прежнее имя Field.
        /// </summary>
        FieldInfo = Field,
        /// <summary>
        /// Прежнее имя Type.
        /// </summary>
        NotFoundType = Type,
    }

    #endregion Enumerations
}
