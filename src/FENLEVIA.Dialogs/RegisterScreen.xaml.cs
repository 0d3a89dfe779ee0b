/*
 * Backs a registration screen that checks a typed registration code and stores it. The proceed
 * handler passes the text box contents to EvaluateRegistrationCode, which splits the code into
 * four dash-separated blocks and checks them with SectionOne to SectionFour in order. An accepted
 * code is written to the local machine registry under _subKey and _keyName. The buy handler opens
 * _uri in the default browser. Every proceed click ends by raising UserDoneRegistration, whether
 * the code was accepted or not.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Diagnostics;

using System.Security;

using System.Security.Permissions;
using Microsoft.Win32;
using System.Security.Cryptography;


namespace FENLEVIA.Dialogs
{
  /// <summary>
  /// Interaction logic for RegisterScreen.xaml
  /// </summary>
  public partial class RegisterScreen : UserControl
  {
    /// <summary>
    /// Opened by _buy_MouseDown through Process.Start, which hands the address to the default
    /// browser.
    /// </summary>
    const string _uri = "https://secure.shareit.com/shareit/cart.html?PRODUCT[PRODUCT_ID]=1&DELIVERY[PRODUCT_ID]=EML&stylefrom=PRODUCT_ID&oplayout=EU&currencies=GBP";

    /// <summary>
    /// Subkey under HKEY_LOCAL_MACHINE that the proceed handler opens for writing, creating it if
    /// it is absent.
    /// </summary>
    const string _subKey = "SOFTWARE\\IxreZa\\SQL Scout 2005";
    const string _keyName = "RegistrationCode";

    /// <summary>
    /// Raised at the end of every proceed click, after a valid, invalid or empty code alike, so
    /// subscribers cannot tell from the event alone whether a code was stored.
    /// </summary>
    public delegate void UserDoneRegistrationHandler();
    public event UserDoneRegistrationHandler UserDoneRegistration;

    string _macAddress = string.Empty;
    public string MACAddress
    {
      set
      {
        _macAddress = value;
      }
      get
      {
        return _macAddress;
      }
    }

    public RegisterScreen()
    {
      InitializeComponent();
      // The handlers are wired here rather than in XAML, so they react to MouseDown on _buy and
      // _proceedButton, not to a Click event.
      _buy.MouseDown += new MouseButtonEventHandler(_buy_MouseDown);
      _proceedButton.MouseDown += new MouseButtonEventHandler(_proceedButton_MouseDown);
    }

    /// <summary>
    /// Adds up every digit in the block and keeps the last non-digit character. The block passes
    /// only when the sum is 5, 10, 15, 20 or 25 and that character matches the one required for
    /// that sum. For example, "2E3" sums to 5 with letter "E" and passes, while "2e3" fails because
    /// the comparison is case-sensitive.
    /// </summary>
    bool SectionOne(string section)
    {
      char[] blocks = section.ToCharArray();

      bool result;
      int i = int.MinValue;
      int total = 0;
      string letter = "";

      // Each character is parsed on its own, so "12" adds 1 + 2 = 3, not 12. Any character that
      // fails to parse, including a space, overwrites letter, so only the last one counts.
      for (int j = 0; j < blocks.Length; j++)
      {
        result = int.TryParse(blocks[j].ToString(), out i);
        if (result)
        {
          total += i;
        }
        else
        {
          letter = blocks[j].ToString();
        }
      }

      result = false;
      try
      {
        // For whole numbers, IEEERemainder is zero exactly when total is a multiple of 5. A block
        // with no digits gives total 0, passes this test and then falls to the default case, so it
        // is rejected.
        if (Math.IEEERemainder(total, 5) == 0)
        {
          switch (total)
          {
            case 5:
              if (letter == "E")
              { result = true; }
              else
              { result = false; }
              break;
            case 10:
              if (letter == "J")
              { result = true; }
              else
              { result = false; }
              break;
            case 15:
              if (letter == "O")
              { result = true; }
              else
              { result = false; }
              break;
            case 20:
              if (letter == "T")
              { result = true; }
              else
              { result = false; }
              break;
            case 25:
              if (letter == "Y")
              { result = true; }
              else
              { result = false; }
              break;
            default:
              result = false;
              break;
          }
        }
        else
        { result = false; }
      }
      catch
      {
        result = false;
      }
      return result;
    }

    /// <summary>
    /// Uses the same digit-sum and last-letter scheme as SectionOne, with multiples of 7. Only sums
    /// of 7, 14 and 21 can pass; 28 and above reach the default case. For example, "G52" sums to 7
    /// with letter "G" and passes, while "G34" also sums to 7 but with the digits alone it would
    /// still need "G" to be the last non-digit.
    /// </summary>
    bool SectionTwo(string section)
    {
      char[] blocks = section.ToCharArray();

      bool result;
      int i = int.MinValue;
      int total = 0;
      string letter = "";

      for (int j = 0; j < blocks.Length; j++)
      {
        result = int.TryParse(blocks[j].ToString(), out i);
        if (result)
        {
          total += i;
        }
        else
        {
          letter = blocks[j].ToString();
        }
      }

      result = false;
      try
      {
        if (Math.IEEERemainder(total, 7) == 0)
        {
          switch (total)
          {
            case 7:
              if (letter == "G")
              { result = true; }
              else
              { result = false; }
              break;
            case 14:
              if (letter == "N")
              { result = true; }
              else
              { result = false; }
              break;
            case 21:
              if (letter == "U")
              { result = true; }
              else
              { result = false; }
              break;
            default:
              result = false;
              break;
          }
        }
        else
        { result = false; }
      }
      catch
      {
        result = false;
      }
      return result;
    }

    /// <summary>
    /// Uses the same scheme with multiples of 3 from 3 to 24. For example, "4R95" sums to 18 and
    /// needs letter "R". A sum of 27 is divisible by 3 but has no case, so it fails.
    /// </summary>
    bool SectionThree(string section)
    {
      char[] blocks = section.ToCharArray();

      bool result;
      int i = int.MinValue;
      int total = 0;
      string letter = "";

      for (int j = 0; j < blocks.Length; j++)
      {
        result = int.TryParse(blocks[j].ToString(), out i);
        if (result)
        {
          total += i;
        }
        else
        {
          letter = blocks[j].ToString();
        }
      }

      result = false;
      try
      {
        if (Math.IEEERemainder(total, 3) == 0)
        {
          switch (total)
          {
            case 3:
              if (letter == "C")
              { result = true; }
              else
              { result = false; }
              break;
            case 6:
              if (letter == "F")
              { result = true; }
              else
              { result = false; }
              break;
            case 9:
              if (letter == "I")
              { result = true; }
              else
              { result = false; }
              break;
            case 12:
              if (letter == "L")
              { result = true; }
              else
              { result = false; }
              break;
            case 15:
              if (letter == "O")
              { result = true; }
              else
              { result = false; }
              break;
            case 18:
              if (letter == "R")
              { result = true; }
              else
              { result = false; }
              break;
            case 21:
              if (letter == "U")
              { result = true; }
              else
              { result = false; }
              break;
            case 24:
              if (letter == "X")
              { result = true; }
              else
              { result = false; }
              break;
            default:
              result = false;
              break;
          }
        }
        else
        { result = false; }
      }
      catch
      {
        result = false;
      }
      return result;
    }

    /// <summary>
    /// Uses the same scheme with multiples of 4 from 4 to 24. For example, "L93" sums to 12 and
    /// needs letter "L". That is the same sum and letter that SectionThree accepts, so one block
    /// shape can pass either check.
    /// </summary>
    bool SectionFour(string section)
    {
      char[] blocks = section.ToCharArray();

      bool result;
      int i = int.MinValue;
      int total = 0;
      string letter = "";

      for (int j = 0; j < blocks.Length; j++)
      {
        result = int.TryParse(blocks[j].ToString(), out i);
        if (result)
        {
          total += i;
        }
        else
        {
          letter = blocks[j].ToString();
        }
      }

      result = false;
      try
      {
        if (Math.IEEERemainder(total, 4) == 0)
        {
          switch (total)
          {
            case 4:
              if (letter == "D")
              { result = true; }
              else
              { result = false; }
              break;
            case 8:
              if (letter == "H")
              { result = true; }
              else
              { result = false; }
              break;
            case 12:
              if (letter == "L")
              { result = true; }
              else
              { result = false; }
              break;
            case 16:
              if (letter == "P")
              { result = true; }
              else
              { result = false; }
              break;
            case 20:
              if (letter == "T")
              { result = true; }
              else
              { result = false; }
              break;
            case 24:
              if (letter == "X")
              { result = true; }
              else
              { result = false; }
              break;
            default:
              result = false;
              break;
          }
        }
        else
        { result = false; }
      }
      catch
      {
        result = false;
      }
      return result;
    }

    public bool EvaluateRegistrationCode(string code)
    {
      bool result = false;

      // RemoveEmptyEntries drops empty pieces, so doubled, leading or trailing dashes still leave
      // four blocks; "1E4--G7-C3-4D" splits into four. A null code throws from Split instead of
      // returning false.
      string[] blockArray = code.Split(new string[1] { "-" }, StringSplitOptions.RemoveEmptyEntries);
      if (blockArray.Length != 4) return false;
      // Each block index is tied to its own checker. The loop stops at the first failing block, so
      // result is true only if all four pass.
      for (int i = 0; i < blockArray.Length; i++)
      {
        switch (i)
        {
          case 0:
            result = SectionOne(blockArray[i]);
            break;
          case 1:
            result = SectionTwo(blockArray[i]);
            break;
          case 2:
            result = SectionThree(blockArray[i]);
            break;
          case 3:
            result = SectionFour(blockArray[i]);
            break;
          default:
            result = false;
            break;
        }
        if (!result) break;
      }
      return result;
    }

    void _buy_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        // Any failure to launch the browser is reported to the user and is not rethrown.
        Process.Start(_uri);
      }
      catch (Exception ex)
      {
        MessageBox.Show("An attempt to open your default browser had resulted " +
                                          "in the following error: " + ex.Message, "Cannot connect to the Internet",
                                          MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    void _proceedButton_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // The busy cursor is cleared at the end of this handler, after the event is raised.
      Mouse.OverrideCursor = Cursors.AppStarting;
      // Empty input skips validation and the registry write, but execution still falls through to
      // raise UserDoneRegistration.
      if (_codeBoxc.Text.Length > 0)
      {
        if (!EvaluateRegistrationCode(_codeBoxc.Text))
        {
          MessageBox.Show("The value entered is not a valid registration code.",
                "Invalid Registration Code", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        else
        {
          RegistryPermission writePermission = new RegistryPermission(RegistryPermissionAccess.AllAccess,
                                                                      @"HKEY_LOCAL_MACHINE\" + _subKey);
          try
          {
            // Opening with write access under HKEY_LOCAL_MACHINE normally needs elevated rights.
            // An UnauthorizedAccessException or SecurityException from the open or the create is
            // caught by the outer handlers below.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(_subKey, true);

            if (registryKey == null)
              registryKey = Registry.LocalMachine.CreateSubKey(_subKey);

            try
            {
              // The text is stored exactly as typed, dashes included, not in the split form used
              // for validation.
              registryKey.SetValue(_keyName, _codeBoxc.Text);
            }
            catch
            {
              MessageBox.Show("Permissions failure writing registration code to the " +
                              "system registry. Please log on as an administrator and " +
                              "try submitting the registration code again.",
                              "Insufficient Permissions",
                              MessageBoxButton.OK,
                              MessageBoxImage.Exclamation);
            }
          }
          catch (UnauthorizedAccessException ex)
          {
            MessageBox.Show("Permissions failure writing registration code to the " +
                            "system registry. Please log on as an administrator and " +
                            "try submitting the registration code again.",
                            "Insufficient Permissions",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
          }
          catch (SecurityException ex)
          {
            MessageBox.Show("Permissions failure writing registration code to the " +
                            "system registry. Please log on as an administrator and " +
                            "try submitting the registration code again.",
                            "Insufficient Permissions",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
          }
        }

      }

      try
      {
        // The catch absorbs both exceptions thrown by subscribers and the NullReferenceException
        // raised when the event has no subscribers, so the cursor reset below still runs.
        UserDoneRegistration();
      }
      catch
      { }

      Mouse.OverrideCursor = null;
    }
  }
}
