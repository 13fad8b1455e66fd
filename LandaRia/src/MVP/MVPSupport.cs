/*
 * Turns numeric key codes received from an MVP device into Windows Forms Keys values. A single
 * lazily created instance, reached through GetInstance, fills a lookup table once in its
 * constructor. After that GetKeyMapping only reads the table, returning the mapped Keys value or
 * Keys.None. Callers get one combined Keys value per code, with any modifier flags already merged
 * in.
 */
using System;
using System.Security;
using System.Diagnostics;
using System.Collections;
using System.Windows.Forms;
using System.Management;


namespace LandaRia.MVP
{
  public class MVPSupport
  {
    #region Private Members

    private Process mvpTranscodeProcess;

    /// <summary>
    /// Holds the one instance handed out by GetInstance. The constructor has no access modifier and
    /// is therefore private, so GetInstance is the only way to obtain the table.
    /// </summary>
    static MVPSupport singleton;
    /// <summary>
    /// Keys are boxed int scan codes and values are boxed Keys. The constructor fills it once, and
    /// GetKeyMapping only reads it afterwards.
    /// </summary>
    private Hashtable keyMappings = new Hashtable();
    private Hashtable mvpFileMappings = new Hashtable();
    #endregion


    #region Constructor

    /// <summary>
    /// Every entry goes through GetNamedMapping, so a change there affects the whole table.
    /// Assigning the same index twice would keep only the later value.
    /// </summary>
    MVPSupport()
    {
      // some forced key mappings
      keyMappings[16] = GetNamedMapping("NAVLEFT", Keys.Left);
      keyMappings[17] = GetNamedMapping("NAVRIGHT", Keys.Right);
      keyMappings[18] = GetNamedMapping("NAVUP", Keys.Up);
      keyMappings[19] = GetNamedMapping("NAVDOWN", Keys.Down);
      keyMappings[13] = GetNamedMapping("OK", Keys.Return);
      keyMappings[1] = GetNamedMapping("0", Keys.D0);
      keyMappings[2] = GetNamedMapping("1", Keys.D1);
      keyMappings[3] = GetNamedMapping("2", Keys.D2);
      keyMappings[4] = GetNamedMapping("3", Keys.D3);
      keyMappings[5] = GetNamedMapping("4", Keys.D4);
      keyMappings[6] = GetNamedMapping("5", Keys.D5);
      keyMappings[7] = GetNamedMapping("6", Keys.D6);
      keyMappings[8] = GetNamedMapping("7", Keys.D7);
      keyMappings[9] = GetNamedMapping("8", Keys.D8);
      keyMappings[10] = GetNamedMapping("9", Keys.D9);
      keyMappings[30] = GetNamedMapping("MENU", Keys.Home);
      // Modifier entries store a single combined flag value. For example, 21 yields Keys.M |
      // Keys.Control, and GetKeyMapping returns that whole value, so the caller must separate the
      // modifier bits itself.
      keyMappings[21] = GetNamedMapping("MUTE", Keys.M | Keys.Control);
      keyMappings[32] = GetNamedMapping("BACK", Keys.Escape);
      keyMappings[28] = GetNamedMapping("PAUSE", Keys.Q | Keys.Control);
      keyMappings[25] = GetNamedMapping("PLAY", Keys.P | Keys.Control);
      keyMappings[27] = GetNamedMapping("STOP", Keys.S | Keys.Control);
      keyMappings[42] = GetNamedMapping("SKIPREV", Keys.Left | Keys.Control);
      keyMappings[43] = GetNamedMapping("SKIPFWD", Keys.Right | Keys.Control);
      keyMappings[15] = GetNamedMapping("FASTFWD", Keys.F | Keys.Control);
      keyMappings[14] = GetNamedMapping("REWIND", Keys.R | Keys.Control);
      keyMappings[36] = GetNamedMapping("RED", Keys.R | Keys.Alt);
      keyMappings[37] = GetNamedMapping("GREEN", Keys.G | Keys.Alt);
      keyMappings[39] = GetNamedMapping("BLUE", Keys.B | Keys.Alt);
      keyMappings[38] = GetNamedMapping("YELLOW", Keys.Y | Keys.Alt);
      keyMappings[35] = GetNamedMapping("GO", Keys.F11);
      keyMappings[31] = GetNamedMapping("GUIDE", Keys.F1);
      keyMappings[44] = GetNamedMapping("TV", Keys.F2);
      keyMappings[45] = GetNamedMapping("VIDEOS", Keys.F3);
      keyMappings[46] = GetNamedMapping("MUSIC", Keys.F4);
      keyMappings[47] = GetNamedMapping("PICTURES", Keys.F5);
      keyMappings[48] = GetNamedMapping("RADIO", Keys.F6);
      keyMappings[56] = GetNamedMapping("RECORDINGS", Keys.F8);
      // Keys.Prior and Keys.Next are the Page Up and Page Down keys in the Keys enumeration.
      keyMappings[51] = GetNamedMapping("CHNLUP", Keys.Prior);
      keyMappings[52] = GetNamedMapping("CHNLDOWN", Keys.Next);
      keyMappings[49] = GetNamedMapping("VOLUP", Keys.Oemplus);
      keyMappings[50] = GetNamedMapping("VOLDOWN", Keys.OemMinus);
      keyMappings[40] = GetNamedMapping("FUNC", Keys.O | Keys.Control);
      keyMappings[26] = GetNamedMapping("REC", Keys.K | Keys.Control);
      keyMappings[53] = GetNamedMapping("CHNLPREV", Keys.W | Keys.Control);
      keyMappings[55] = GetNamedMapping("SUBTITLES", Keys.X | Keys.Control);
      keyMappings[57] = GetNamedMapping("SPACE", Keys.Space);
      keyMappings[58] = GetNamedMapping("DOT", Keys.Decimal);
      keyMappings[59] = GetNamedMapping("MAINMENU", Keys.F9);
      // Codes 65–90 and 97–122 map to the same letters. For example, both 65 and 97 give Keys.A,
      // so the result carries no distinction between the two ranges.
      keyMappings[65] = GetNamedMapping("A", Keys.A);
      keyMappings[66] = GetNamedMapping("B", Keys.B);
      keyMappings[67] = GetNamedMapping("C", Keys.C);
      keyMappings[68] = GetNamedMapping("D", Keys.D);
      keyMappings[69] = GetNamedMapping("E", Keys.E);
      keyMappings[70] = GetNamedMapping("F", Keys.F);
      keyMappings[71] = GetNamedMapping("G", Keys.G);
      keyMappings[72] = GetNamedMapping("H", Keys.H);
      keyMappings[73] = GetNamedMapping("I", Keys.I);
      keyMappings[74] = GetNamedMapping("J", Keys.J);
      keyMappings[75] = GetNamedMapping("K", Keys.K);
      keyMappings[76] = GetNamedMapping("L", Keys.L);
      keyMappings[77] = GetNamedMapping("M", Keys.M);
      keyMappings[78] = GetNamedMapping("N", Keys.N);
      keyMappings[79] = GetNamedMapping("O", Keys.O);
      keyMappings[80] = GetNamedMapping("P", Keys.P);
      keyMappings[81] = GetNamedMapping("Q", Keys.Q);
      keyMappings[82] = GetNamedMapping("R", Keys.R);
      keyMappings[83] = GetNamedMapping("S", Keys.S);
      keyMappings[84] = GetNamedMapping("T", Keys.T);
      keyMappings[85] = GetNamedMapping("U", Keys.U);
      keyMappings[86] = GetNamedMapping("V", Keys.V);
      keyMappings[87] = GetNamedMapping("W", Keys.W);
      keyMappings[88] = GetNamedMapping("X", Keys.X);
      keyMappings[89] = GetNamedMapping("Y", Keys.Y);
      keyMappings[90] = GetNamedMapping("Z", Keys.Z);
      keyMappings[97] = GetNamedMapping("A", Keys.A);
      keyMappings[98] = GetNamedMapping("B", Keys.B);
      keyMappings[99] = GetNamedMapping("C", Keys.C);
      keyMappings[100] = GetNamedMapping("D", Keys.D);
      keyMappings[101] = GetNamedMapping("E", Keys.E);
      keyMappings[102] = GetNamedMapping("F", Keys.F);
      keyMappings[103] = GetNamedMapping("G", Keys.G);
      keyMappings[104] = GetNamedMapping("H", Keys.H);
      keyMappings[105] = GetNamedMapping("I", Keys.I);
      keyMappings[106] = GetNamedMapping("J", Keys.J);
      keyMappings[107] = GetNamedMapping("K", Keys.K);
      keyMappings[108] = GetNamedMapping("L", Keys.L);
      keyMappings[109] = GetNamedMapping("M", Keys.M);
      keyMappings[110] = GetNamedMapping("N", Keys.N);
      keyMappings[111] = GetNamedMapping("O", Keys.O);
      keyMappings[112] = GetNamedMapping("P", Keys.P);
      keyMappings[113] = GetNamedMapping("Q", Keys.Q);
      keyMappings[114] = GetNamedMapping("R", Keys.R);
      keyMappings[115] = GetNamedMapping("S", Keys.S);
      keyMappings[116] = GetNamedMapping("T", Keys.T);
      keyMappings[117] = GetNamedMapping("U", Keys.U);
      keyMappings[118] = GetNamedMapping("V", Keys.V);
      keyMappings[119] = GetNamedMapping("W", Keys.W);
      keyMappings[120] = GetNamedMapping("X", Keys.X);
      keyMappings[121] = GetNamedMapping("Y", Keys.Y);
      keyMappings[122] = GetNamedMapping("Z", Keys.Z);
    }

    /// <summary>
    /// Returns defaultKey unchanged and ignores the name. As a result, each table entry equals the
    /// second argument written in the constructor.
    /// </summary>
    private Keys GetNamedMapping(string key, Keys defaultKey)
    {
      return defaultKey;
    }

    #endregion


    #region Public Methods

    public static MVPSupport GetInstance()
    {
      // The first call builds and fills the table. Every later call returns the same instance
      // without rebuilding it.
      if (singleton == null)
      {
        singleton = new MVPSupport();
      }
      return singleton;
    }


    /// <summary>
    /// Translate MVP key code to Windows key mapping
    /// </summary>
    /// <param name="scanCode">Key code received from MVP</param>
    /// <returns>Mapped keycode, or Keys.None if there is no mapping</returns>

    public Keys GetKeyMapping(int scanCode)
    {
      // Passing the int boxes scanCode, and Hashtable matches it by value against the boxed int
      // keys. Codes with no entry fall through to Keys.None, as 0, 11, 12, 20, 54 and anything
      // above 122 all do.
      if (keyMappings.Contains(scanCode))
      {
        // The cast unboxes the stored value and cannot fail here, because the constructor stores
        // only Keys values.
        return (Keys)keyMappings[scanCode];
      }
      return Keys.None;
    }

    #endregion

  }

}
