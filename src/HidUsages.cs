/// <summary>
/// Sorts HID (usage page, usage) pairs into axes, buttons and a hat switch, with no state, so the
/// methods can be called in any order. The top-level methods switch on the page number and hand the
/// usage to a nested class for that page, whose range checks decide the answer. The support queries
/// combine these results: a page is supported if it has axes or is a button page, and a usage is
/// supported if it is an axis, a button or the hat. IsMinMaxSigned, IsMinMaxLessThanOrEqualToZero
/// and GetFilter reuse those answers to tag usages for value handling, and each nested class also
/// carries an enum of usage numbers for its page.
/// </summary>
internal class HidUsageFilter
{
    /// <summary>
    /// Page numbers that the switches below match on; any page not listed here is never an axis or
    /// a button.
    /// </summary>
    public const ushort GenericDesktopPage = 1;
    public const ushort SimulationPage = 2;
    public const ushort GamePage = 5;
    public const ushort ButtonPage = 9;
    public const ushort ConsumerPage = 12;

    /// <summary>
    /// Chooses the per-page axis test by page, so the same usage number can mean different things.
    /// For example, usage 50 on page 1 falls in 48..56 and is an axis, but usage 50 on page 5 is
    /// outside 33..41 and is not.
    /// </summary>
    public static bool IsAxisUsage(ushort usagePage, ushort usage)
    {
        switch (usagePage)
        {
            case GenericDesktopPage:
                return GenericDesktop.IsAxis(usage);
            case SimulationPage:
                return SimulationControls.IsSimulationAxis(usage);
            case GamePage:
                return GameControls.IsGameAxis(usage);
            case ConsumerPage:
                return ConsumerControls.IsConsumerAxis(usage);
            // The Button page is left to this default, so no Button-page usage ever counts as an
            // axis.
            default:
                return false;
        }
    }

    /// <summary>
    /// Mirrors IsAxisUsage, but adds the Button page, and there every usage is accepted. A usage
    /// can pass both tests only if a page's axis and button ranges overlap, and the shown ranges do
    /// not overlap on any page.
    /// </summary>
    public static bool IsButtonUsage(ushort usagePage, ushort usage)
    {
        switch (usagePage)
        {
            case GenericDesktopPage:
                return GenericDesktop.IsButton(usage);
            case SimulationPage:
                return SimulationControls.IsSimulationButton(usage);
            case GamePage:
                return GameControls.IsGameButton(usage);
            // Every usage on the Button page is a button, including 0 and 65535, with no range
            // check.
            case ButtonPage:
                return true;
            case ConsumerPage:
                return ConsumerControls.IsConsumerButton(usage);
            default:
                return false;
        }
    }

    /// <summary>
    /// A test on the page alone, with no usage. Consumer is left out, which matches IsConsumerAxis
    /// rejecting every usage.
    /// </summary>
    public static bool HasAxes(ushort usagePage)
    {
        return usagePage == GenericDesktopPage || usagePage == SimulationPage || usagePage == GamePage;
    }

    /// <summary>
    /// Generic Desktop is not listed even though GenericDesktop.IsButton accepts some of its
    /// usages. The page is still reported as supported because HasAxes includes it.
    /// </summary>
    public static bool IsButtonPage(ushort usagePage)
    {
        return usagePage == ButtonPage || usagePage == ConsumerPage || usagePage == SimulationPage || usagePage == GamePage;
    }

    /// <summary>
    /// Only usage 57 on page 1 counts; the same number on any other page returns false.
    /// </summary>
    public static bool IsHatSwitch(ushort usagePage, ushort usage)
    {
        if (usagePage != GenericDesktopPage)
        {
            return false;
        }
        return usage == 57;
    }

    /// <summary>
    /// Accepts exactly pages 1, 2, 5, 9 and 12, which is the union of the two page lists. Any other
    /// page, such as 0 or 65535, is rejected.
    /// </summary>
    public static bool IsSupportedUsagePage(ushort usagePage)
    {
        return HasAxes(usagePage) || IsButtonPage(usagePage);
    }

    /// <summary>
    /// Tried in order axis, button, hat, and the first true result ends the check. For example, (1,
    /// 57) fails the axis test (57 lies between 56 and 64) and the button test, then passes the hat
    /// test.
    /// </summary>
    public static bool IsSupportedUsage(ushort usagePage, ushort usage)
    {
        return IsAxisUsage(usagePage, usage) || IsButtonUsage(usagePage, usage) || IsHatSwitch(usagePage, usage);
    }

    /// <summary>
    /// The known ranged elements: every axis usage.
    /// </summary>
    public static bool IsMinMaxSigned(ushort usagePage, ushort usage)
    {
        // Returns the same value as IsAxisUsage for every input, so changing the axis ranges also
        // changes which usages are treated as signed.
        return IsAxisUsage(usagePage, usage);
    }

    /// <summary>
    /// A button wider than one bit reports a range (pressure) rather than on/off.
    /// </summary>
    public static bool IsMinMaxLessThanOrEqualToZero(ushort usagePage, ushort usage)
    {
        // Returns the same value as IsButtonUsage, so every Button-page usage returns true here
        // whatever its bit width.
        return IsButtonUsage(usagePage, usage);
    }

    /// <summary>
    /// Pedal axes (simulation accelerator, brake, clutch) rest at zero like an axis button.
    /// </summary>
    public static bool GetFilter(ushort usagePage, ushort usage)
    {
        // True only for simulation usages 196, 197 and 198. All three also lie in
        // IsSimulationAxis's 195..208 range, so each usage that passes here is also an axis.
        return usagePage == SimulationPage && usage >= 196 && usage <= 198;
    }

    /// <summary>
    /// Range tests for page 1. IsAxis and IsButton are the ones the page-level dispatch uses.
    /// </summary>
    [Rewired.CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
    [Rewired.CustomObfuscation(rename = false)]
    public static class GenericDesktop
    {
        /// <summary>
        /// Returns true only for usages 4, 5 and 8. The page-level methods above never call it.
        /// </summary>
        public static bool IsJoystick(ushort usage)
        {
            switch (usage)
            {
                case 4:
                case 5:
                case 8:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsAxis(ushort usage)
        {
            // Two inclusive runs with a gap of 57..63. This leaves out the hat usage 57 and the
            // buttons 61 and 62, so none of them is reported as an axis.
            return (usage >= 48 && usage <= 56) || (usage >= 64 && usage <= 70);
        }

        /// <summary>
        /// Accepts 61, 62 and the inclusive run 144..147, six usages in all. Everything else on
        /// page 1 returns false.
        /// </summary>
        public static bool IsButton(ushort usage)
        {
            return usage == 61 || usage == 62 || (usage >= 144 && usage <= 147);
        }

        /// <summary>
        /// Names page 1 usage numbers by value. Usage166A and Usage166B share the value 166, so
        /// casting 166 to this enum gives a single value that both names compare equal to.
        /// </summary>
        public enum GenericDesktopUsage : ushort
        {
            Usage0 = 0,
            Usage1 = 1,
            Usage2 = 2,
            Usage3 = 3,
            Usage4 = 4,
            Usage5 = 5,
            Usage6 = 6,
            Usage7 = 7,
            Usage8 = 8,
            Usage9 = 9,
            Usage48 = 48,
            Usage49 = 49,
            Usage50 = 50,
            Usage51 = 51,
            Usage52 = 52,
            Usage53 = 53,
            Usage54 = 54,
            Usage55 = 55,
            Usage56 = 56,
            Usage57 = 57,
            Usage58 = 58,
            Usage59 = 59,
            Usage60 = 60,
            Usage61 = 61,
            Usage62 = 62,
            Usage64 = 64,
            Usage65 = 65,
            Usage66 = 66,
            Usage67 = 67,
            Usage68 = 68,
            Usage69 = 69,
            Usage70 = 70,
            Usage128 = 128,
            Usage129 = 129,
            Usage130 = 130,
            Usage131 = 131,
            Usage132 = 132,
            Usage133 = 133,
            Usage134 = 134,
            Usage135 = 135,
            Usage136 = 136,
            Usage137 = 137,
            Usage138 = 138,
            Usage139 = 139,
            Usage140 = 140,
            Usage141 = 141,
            Usage142 = 142,
            Usage143 = 143,
            Usage144 = 144,
            Usage145 = 145,
            Usage146 = 146,
            Usage147 = 147,
            Usage160 = 160,
            Usage161 = 161,
            Usage162 = 162,
            Usage163 = 163,
            Usage164 = 164,
            Usage166A = 166,
            Usage166B = 166,
            Usage167 = 167,
            Usage168 = 168,
            Usage176 = 176,
            Usage177 = 177,
            Usage178 = 178,
            Usage179 = 179,
            Usage180 = 180,
            Usage181 = 181,
            Usage182 = 182,
            Usage183 = 183,
        }
    }

    /// <summary>
    /// Simulation page (2) tests. Pedal usages 196..198 are the ones GetFilter picks out.
    /// </summary>
    public static class SimulationControls
    {
        /// <summary>
        /// Six runs and single values between 176 and 208.
        /// </summary>
        public static bool IsSimulationAxis(ushort usage)
        {
            return (usage >= 176 && usage <= 178)
                || usage == 181
                || usage == 182
                || (usage >= 184 && usage <= 187)
                || usage == 191
                || (usage >= 195 && usage <= 208);
        }

        /// <summary>
        /// Covers 179, 180, 183, 188..190 and 192..194. These fill gaps left by IsSimulationAxis,
        /// so no simulation usage is both an axis and a button. Usages 176..208 that appear in
        /// neither list are exactly none; below 176 or above 208 both return false.
        /// </summary>
        public static bool IsSimulationButton(ushort usage)
        {
            return usage == 179
                || usage == 180
                || usage == 183
                || (usage >= 188 && usage <= 190)
                || (usage >= 192 && usage <= 194);
        }

        /// <summary>
        /// Lists every simulation usage from 176 through 208, which is the same span the two tests
        /// above cover between them.
        /// </summary>
        public enum SimulationUsage : ushort
        {
            Usage176 = 176,
            Usage177 = 177,
            Usage178 = 178,
            Usage179 = 179,
            Usage180 = 180,
            Usage181 = 181,
            Usage182 = 182,
            Usage183 = 183,
            Usage184 = 184,
            Usage185 = 185,
            Usage186 = 186,
            Usage187 = 187,
            Usage188 = 188,
            Usage189 = 189,
            Usage190 = 190,
            Usage191 = 191,
            Usage192 = 192,
            Usage193 = 193,
            Usage194 = 194,
            Usage195 = 195,
            Usage196 = 196,
            Usage197 = 197,
            Usage198 = 198,
            Usage199 = 199,
            Usage200 = 200,
            Usage201 = 201,
            Usage202 = 202,
            Usage203 = 203,
            Usage204 = 204,
            Usage205 = 205,
            Usage206 = 206,
            Usage207 = 207,
            Usage208 = 208,
        }
    }

    /// <summary>
    /// Consumer page (12) tests. This page yields buttons only.
    /// </summary>
    public static class ConsumerControls
    {
        /// <summary>
        /// Always false, whatever the usage, so the Consumer branch of IsAxisUsage never reports an
        /// axis.
        /// </summary>
        public static bool IsConsumerAxis(ushort usage)
        {
            return false;
        }

        /// <summary>
        /// Splits the search at 245 so that each input is compared against only one of the two
        /// lists.
        /// </summary>
        public static bool IsConsumerButton(ushort usage)
        {
            // Low list: inclusive runs and single values from 32 through 245. For example, 150
            // falls in 135..158 and returns true, while 159 falls in no range and returns false.
            if (usage <= 245)
            {
                return (usage >= 32 && usage <= 34)
                    || (usage >= 48 && usage <= 53)
                    || (usage >= 64 && usage <= 72)
                    || (usage >= 96 && usage <= 102)
                    || (usage >= 129 && usage <= 133)
                    || (usage >= 135 && usage <= 158)
                    || (usage >= 160 && usage <= 164)
                    || (usage >= 176 && usage <= 185)
                    || usage == 187
                    || usage == 188
                    || usage == 190
                    || (usage >= 192 && usage <= 206)
                    || usage == 226
                    || (usage >= 229 && usage <= 234)
                    || usage == 240
                    || (usage >= 242 && usage <= 245);
            }
            // High list for usages above 245. For example, 256 is true, 257 is false, and 300
            // matches nothing and returns false. Usages 246..255 and anything above 572 are also
            // false.
            return usage == 256
                || usage == 258
                || usage == 260
                || (usage >= 262 && usage <= 264)
                || usage == 323
                || (usage >= 336 && usage <= 341)
                || (usage >= 369 && usage <= 372)
                || (usage >= 385 && usage <= 418)
                || usage == 420
                || usage == 421
                || (usage >= 513 && usage <= 521)
                || (usage >= 538 && usage <= 572);
        }

        /// <summary>
        /// Names consumer usage numbers by value. It holds more numbers than IsConsumerButton
        /// accepts, such as 1, 54, 128 and 65535.
        /// </summary>
        public enum ConsumerUsage : ushort
        {
            Usage1 = 1,
            Usage2 = 2,
            Usage3 = 3,
            Usage32 = 32,
            Usage33 = 33,
            Usage34 = 34,
            Usage48 = 48,
            Usage49 = 49,
            Usage50 = 50,
            Usage51 = 51,
            Usage52 = 52,
            Usage53 = 53,
            Usage54 = 54,
            Usage64 = 64,
            Usage65 = 65,
            Usage66 = 66,
            Usage67 = 67,
            Usage68 = 68,
            Usage69 = 69,
            Usage70 = 70,
            Usage71 = 71,
            Usage72 = 72,
            Usage96 = 96,
            Usage97 = 97,
            Usage98 = 98,
            Usage99 = 99,
            Usage100 = 100,
            Usage101 = 101,
            Usage102 = 102,
            Usage128 = 128,
            Usage129 = 129,
            Usage130 = 130,
            Usage131 = 131,
            Usage132 = 132,
            Usage133 = 133,
            Usage134 = 134,
            Usage135 = 135,
            Usage136 = 136,
            Usage137 = 137,
            Usage138 = 138,
            Usage139 = 139,
            Usage140 = 140,
            Usage141 = 141,
            Usage142 = 142,
            Usage143 = 143,
            Usage144 = 144,
            Usage145 = 145,
            Usage146 = 146,
            Usage147 = 147,
            Usage148 = 148,
            Usage149 = 149,
            Usage150 = 150,
            Usage151 = 151,
            Usage152 = 152,
            Usage153 = 153,
            Usage154 = 154,
            Usage155 = 155,
            Usage156 = 156,
            Usage157 = 157,
            Usage158 = 158,
            Usage160 = 160,
            Usage161 = 161,
            Usage162 = 162,
            Usage163 = 163,
            Usage164 = 164,
            Usage176 = 176,
            Usage177 = 177,
            Usage178 = 178,
            Usage179 = 179,
            Usage180 = 180,
            Usage181 = 181,
            Usage182 = 182,
            Usage183 = 183,
            Usage184 = 184,
            Usage185 = 185,
            Usage186 = 186,
            Usage187 = 187,
            Usage188 = 188,
            Usage189 = 189,
            Usage190 = 190,
            Usage191 = 191,
            Usage192 = 192,
            Usage193 = 193,
            Usage194 = 194,
            Usage195 = 195,
            Usage196 = 196,
            Usage197 = 197,
            Usage198 = 198,
            Usage199 = 199,
            Usage200 = 200,
            Usage201 = 201,
            Usage202 = 202,
            Usage203 = 203,
            Usage204 = 204,
            Usage205 = 205,
            Usage206 = 206,
            Usage224 = 224,
            Usage225 = 225,
            Usage226 = 226,
            Usage227 = 227,
            Usage228 = 228,
            Usage229 = 229,
            Usage230 = 230,
            Usage231 = 231,
            Usage232 = 232,
            Usage233 = 233,
            Usage234 = 234,
            Usage240 = 240,
            Usage241 = 241,
            Usage242 = 242,
            Usage243 = 243,
            Usage244 = 244,
            Usage245 = 245,
            Usage256 = 256,
            Usage257 = 257,
            Usage258 = 258,
            Usage259 = 259,
            Usage260 = 260,
            Usage261 = 261,
            Usage262 = 262,
            Usage263 = 263,
            Usage264 = 264,
            Usage336 = 336,
            Usage337 = 337,
            Usage338 = 338,
            Usage339 = 339,
            Usage340 = 340,
            Usage341 = 341,
            Usage352 = 352,
            Usage353 = 353,
            Usage354 = 354,
            Usage355 = 355,
            Usage356 = 356,
            Usage357 = 357,
            Usage358 = 358,
            Usage359 = 359,
            Usage360 = 360,
            Usage361 = 361,
            Usage362 = 362,
            Usage368 = 368,
            Usage369 = 369,
            Usage370 = 370,
            Usage371 = 371,
            Usage372 = 372,
            Usage384 = 384,
            Usage385 = 385,
            Usage386 = 386,
            Usage387 = 387,
            Usage388 = 388,
            Usage389 = 389,
            Usage390 = 390,
            Usage391 = 391,
            Usage392 = 392,
            Usage393 = 393,
            Usage394 = 394,
            Usage395 = 395,
            Usage396 = 396,
            Usage397 = 397,
            Usage398 = 398,
            Usage399 = 399,
            Usage400 = 400,
            Usage401 = 401,
            Usage402 = 402,
            Usage403 = 403,
            Usage404 = 404,
            Usage405 = 405,
            Usage406 = 406,
            Usage407 = 407,
            Usage408 = 408,
            Usage409 = 409,
            Usage410 = 410,
            Usage411 = 411,
            Usage412 = 412,
            Usage413 = 413,
            Usage414 = 414,
            Usage415 = 415,
            Usage416 = 416,
            Usage417 = 417,
            Usage418 = 418,
            Usage323 = 323,
            Usage420 = 420,
            Usage421 = 421,
            Usage512 = 512,
            Usage513 = 513,
            Usage514 = 514,
            Usage515 = 515,
            Usage516 = 516,
            Usage517 = 517,
            Usage518 = 518,
            Usage519 = 519,
            Usage520 = 520,
            Usage521 = 521,
            Usage538 = 538,
            Usage539 = 539,
            Usage540 = 540,
            Usage541 = 541,
            Usage542 = 542,
            Usage543 = 543,
            Usage544 = 544,
            Usage545 = 545,
            Usage546 = 546,
            Usage547 = 547,
            Usage548 = 548,
            Usage549 = 549,
            Usage550 = 550,
            Usage551 = 551,
            Usage552 = 552,
            Usage553 = 553,
            Usage554 = 554,
            Usage555 = 555,
            Usage556 = 556,
            Usage557 = 557,
            Usage558 = 558,
            Usage559 = 559,
            Usage560 = 560,
            Usage561 = 561,
            Usage562 = 562,
            Usage563 = 563,
            Usage564 = 564,
            Usage565 = 565,
            Usage566 = 566,
            Usage567 = 567,
            Usage568 = 568,
            Usage569 = 569,
            Usage570 = 570,
            Usage571 = 571,
            Usage572 = 572,
            Usage65535 = 65535,
        }
    }

    /// <summary>
    /// Game page (5) tests. The axis and button runs sit next to each other without overlapping.
    /// </summary>
    public static class GameControls
    {
        /// <summary>
        /// Inclusive 33..41, nine usages. 32 and 42 are both outside the run.
        /// </summary>
        public static bool IsGameAxis(ushort usage)
        {
            return usage >= 33 && usage <= 41;
        }

        /// <summary>
        /// Inclusive 42..54, which starts right after the axis run. 55 and 57 are not included.
        /// </summary>
        public static bool IsGameButton(ushort usage)
        {
            return usage >= 42 && usage <= 54;
        }

        /// <summary>
        /// Names game usage numbers by value. It includes 1..3, 32, 55, 57 and 65535, none of which
        /// either test above accepts.
        /// </summary>
        public enum GameUsage : ushort
        {
            Usage1 = 1,
            Usage2 = 2,
            Usage3 = 3,
            Usage32 = 32,
            Usage33 = 33,
            Usage34 = 34,
            Usage35 = 35,
            Usage36 = 36,
            Usage37 = 37,
            Usage38 = 38,
            Usage39 = 39,
            Usage40 = 40,
            Usage41 = 41,
            Usage42 = 42,
            Usage43 = 43,
            Usage44 = 44,
            Usage45 = 45,
            Usage46 = 46,
            Usage47 = 47,
            Usage48 = 48,
            Usage49 = 49,
            Usage50 = 50,
            Usage51 = 51,
            Usage52 = 52,
            Usage53 = 53,
            Usage54 = 54,
            Usage55 = 55,
            Usage57 = 57,
            Usage65535 = 65535,
        }
    }
}
