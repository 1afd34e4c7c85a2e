/*
 * Turns exceptions and text ids into an error or warning dialog by writing the dialog text and
 * dialog type into two suite properties. Validation failures that carry a text id are resolved to
 * localized text, formatted, and shown as an error or a warning according to their IsFatal flag.
 * Every other exception is logged whole, and its message is shown in the wide error dialog.
 */
using System;

namespace EvneLio.ManagedCustomActions.SuiteExtension
{
  public class ErrorDialogHandler
  {
		private readonly ISuiteWrapper suiteWrapper;
    private readonly EvneLio.Utilities.ILogger logger;

		public ErrorDialogHandler(ISuiteWrapper suiteWrapper, EvneLio.Utilities.ILogger logger)
		{
			this.suiteWrapper = suiteWrapper;
      this.logger = logger;
		}

    public void HandleException(Exception exc)
    {
      ValidationException validationException = exc as ValidationException;

      if (validationException != null && validationException.MessageResourceId != InstallerTextId.None)
      {
        if (validationException.IsFatal)
        {
          logger.LogMessage(string.Format("ERROR:{0}",validationException.MessageResourceId));
          SetErrorPage(validationException.MessageResourceId);
        }
        else
        {
          logger.LogMessage(string.Format("WARNING:{0}", validationException.MessageResourceId));
          SetWarningPage(validationException.MessageResourceId);
        }
      }
      else
      {
        logger.LogMessage(string.Format("ERROR:{0}", exc));
        SetErrorPageWithLocalizedMsg(exc.Message);
      }
    }

    public void SetErrorPage(InstallerTextId textId)
    {
      var localizedText = suiteWrapper.ResolveString(textId); 

      // Set explicit newLine (as \n is not translatable in MLang)
      string formattedString = ReplacePlaceHolders(textId, localizedText);

      // Picks the dialog by the final text length: 150 characters fits ErrorDialog, while 200 or
      // more goes to ErrorDialogWide.
      InstallerDialogId dialogId = formattedString.Length < 200 ?
                                  InstallerDialogId.ErrorDialog :
                                  InstallerDialogId.ErrorDialogWide;

      ShowModalDialog(dialogId, formattedString);
    }

    public void SetErrorPageWithLocalizedMsg(string localizedText)
    {
      ShowModalDialog(InstallerDialogId.ErrorDialogWide, localizedText);
    }

    public void SetWarningPage(InstallerTextId textId)
    {
      var localizedText = suiteWrapper.ResolveString(textId); 

      // Set explicit newLine (as \n is not translatable in MLang)
      string formattedString = ReplacePlaceHolders(textId, localizedText);

      ShowModalDialog(InstallerDialogId.WarningDialog, formattedString);
    }

    private void ShowModalDialog(InstallerDialogId dialogId, string dialogText)
    {
			// Only sets properties; nothing here waits for the dialog or reads a result from it.
			suiteWrapper.SetProperty(SuiteProperty.UIErr_Text, dialogText);
			suiteWrapper.SetProperty(SuiteProperty.UIErr_DialogType, dialogId.ToString());
    }

    private string ReplacePlaceHolders(InstallerTextId textId, string localizedText)
    {
      // This is the method which replaces the {\n} place holders with \n
      string formattedString = localizedText.Replace(@"{\n}", "\n");

      // The {\n} markers are replaced before String.Format runs, because Format would reject
      // "{\n}" as a malformed format item and throw FormatException. For example, "Database
      // {0}{\n}exists" becomes "Database {0}", a newline and "exists", and then takes DBName as
      // {0}. Text ids not listed here get only the newline replacement.
      switch (textId)
      {
        case InstallerTextId.IDS_ERROR_DBEXISTS_INFO:
        case InstallerTextId.IDS_ERROR_CREDENTIALS_INFO:
          {
            string dbName = suiteWrapper.GetProperty(SuiteProperty.DBName);
            string userName = suiteWrapper.GetProperty(SuiteProperty.SAUser);
            // The text takes the database name as {0} and the user as {1}.
            formattedString = String.Format(formattedString, dbName, userName);
            break;
          }

        case InstallerTextId.IDS_ERROR_SECADMIN:
          {
            // This text takes the database user rather than the database name as {0}.
            string dbUser = suiteWrapper.GetProperty(SuiteProperty.DBUser);
            string userName = suiteWrapper.GetProperty(SuiteProperty.SAUser);
            formattedString = String.Format(formattedString, dbUser, userName);
            break;
          }
      }

      return formattedString;
    }

  }
}
