/*
 * Declares six setup page values and four button kinds as enums.
 */
using System.Windows.Forms;
namespace RemoteSupport.Agent;
internal enum SetupPage { Code, Confirm, Installing, Complete, Failed, Blocked }
enum ButtonKind { Primary, Secondary, Quiet, Danger }
