/*********************************************************************************************************
*																										 *
* FENETRE D'ENVOI EN COURS																				 *
*																										 *
**********************************************************************************************************/
using System;
using System.Windows.Forms;

namespace CSharp_Mail
{
    /// <summary>
    /// Small fixed dialog, centred on screen, that shows a sending message and lets the user stop
    /// the send of the Mail it was built for.
    /// </summary>
    public class Win_SendingInProgress : Form
    {
        /// <summary>
        /// The Mail given to the constructor; the Cancel button acts on it.
        /// </summary>
        public Mail ofrom;

        private Label lblMessage = new Label();
        private Button btnCancel = new Button();

        /***********************************************************************************************************
        * Construit la fenêtre pour le mail en cours d'envoi                                                       *
        ************************************************************************************************************/
        public Win_SendingInProgress(Mail mail)
        {
            this.ofrom = mail;

            this.Text = "Mail";
            this.ClientSize = new System.Drawing.Size(300, 90);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box there is no title-bar close button, so the Cancel button is
            // the way out offered to the user.
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            this.lblMessage.Text = "Sending the mail...";
            this.lblMessage.SetBounds(12, 15, 276, 20);

            this.btnCancel.Text = "Cancel";
            this.btnCancel.SetBounds(112, 50, 75, 25);
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);

            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnCancel);
            // Pressing Escape also triggers btnCancel_Click.
            this.CancelButton = this.btnCancel;
        }

        /***********************************************************************************************************
        * Annule l'envoi                                                                                           *
        ************************************************************************************************************/
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Only asks the Mail to stop sending; this handler neither closes nor hides the
            // window.
            this.ofrom.CancelSend();
        }
    }
}
