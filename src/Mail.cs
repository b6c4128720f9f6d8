/*********************************************************************************************************
*																										 *
* CLASSE POUR ENVOIE D'EMAIL																			 *
*																										 *
**********************************************************************************************************/
using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Net;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace CSharp_Mail
{
    /// <summary>
    /// Exposed to COM with a dual interface, so each public method reports success as 1 and failure
    /// as -1 and leaves the exception text in lastError instead of throwing.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Mail
    {
        /// <summary>
        /// Collects recipients, headers, body views and attachments between calls; Clear disposes
        /// it and puts a fresh one in its place.
        /// </summary>
        private MailMessage Email = new MailMessage();

        /// <summary>
        /// Created anew by each Send call and set to null by Clear; CancelSend needs it to still
        /// point at the client of the send in progress.
        /// </summary>
        public SmtpClient smtp;
        /// <summary>
        /// Holds the HTML body from setBody until validBody moves it into the message; AddImageBody
        /// attaches images to it in between.
        /// </summary>
        private AlternateView htmlView;

        /// <summary>
        /// Keeps the message of the most recent failure; a later successful call does not reset it,
        /// only Clear does.
        /// </summary>
        string lastError;
        /// <summary>
        /// After an asynchronous send, SendCompletedCallback sets this once the attempt has
        /// finished, so callers read it alongside mailFailed.
        /// </summary>
        public bool mailSent;
        public bool mailFailed;

        private Win_SendingInProgress owin;

        public bool showProgress;

        /***********************************************************************************************************
        * Ajoute un destinataire                                                                                   *
        ************************************************************************************************************/
        public int AddTo(String mailAdress)
        {
			try
			{
				Email.To.Add(mailAdress);
                return 1;
			}
			catch (Exception localException)
			{
				lastError = localException.Message;
                return -1;
            }
		}
            
        /***********************************************************************************************************
        * Ajoute une copie cc                                                                                      *
        ************************************************************************************************************/
        public int AddCC(String mailAdress)
        {
			try
			{
				this.Email.CC.Add(mailAdress);
                return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }
		}
            
        /***********************************************************************************************************
        * Ajoute une copie bcc                                                                                     *
        ************************************************************************************************************/
        public int AddBCC(String mailAdress)
        {
			try
			{
				this.Email.Bcc.Add(mailAdress);
                return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }
		}
		
		/// <summary>
		/// Sets the Sender address, which is separate from From; a malformed string makes the
		/// MailAddress constructor throw, giving -1.
		/// </summary>
		public int setSender(String mailAdress)
        {
			try
			{
				this.Email.Sender = new MailAddress(mailAdress);
                return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }
		}
            
        /***********************************************************************************************************
        * Défins expediteur                                                                                        * 
        ************************************************************************************************************/
        public int setFrom(String mailAdress)
        {	
			try
			{
                 this.Email.From = new MailAddress(mailAdress);
                return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }
		}
		
		/***********************************************************************************************************
        * Demande notifications de lecture                                                                         * 
        ************************************************************************************************************/
		public int askReceived()
		{
			// Works only after setFrom has succeeded, because the read-receipt header is addressed
			// to the From address; otherwise nothing is added.
			if (this.Email.From != null && this.Email.From.ToString() != "")
			{
				this.Email.Headers.Add("Disposition-Notification-To", this.Email.From.ToString());
				return 1;
			}
			return -1;
		}
		
		/***********************************************************************************************************
        * Sujet du mail                                                                                         * 
        ************************************************************************************************************/
		public int setSubject(String cSubject)
		{
			try
			{
                 this.Email.Subject = cSubject;
                return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }

		}
		
			/***********************************************************************************************************
		 * Defini le corps du message
		 * @return
		 */	
		public int setBody(String cBody)
		{
			try
			{
                // Each call replaces any view that has not been validated, along with the images
                // already linked to it.
                htmlView = AlternateView.CreateAlternateViewFromString(cBody, null, "text/html");
                return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }

		}
        
        /// <summary>
        /// Must run after setBody and before validBody, since it adds to htmlView; when htmlView is
        /// null the resulting exception is caught and the method returns -1.
        /// </summary>
        public int AddImageBody(String ImagesPath, string ContentID)
        {
            // image
            try
            {
                string cExt = System.IO.Path.GetExtension(ImagesPath);
                // The media type comes from the extension: "logo.jpg" gives ".jpg", then "jpg",
                // then "jpeg", so the type is "image/jpeg", while "icon.png" gives "image/png";
                // the comparison is case-sensitive, so ".JPG" stays "JPG".
                cExt = cExt.Replace(".", "");
                if (cExt.Equals("jpg"))
                {
                    cExt = "jpeg";
                }
                LinkedResource lnkResource = new LinkedResource(ImagesPath, "image/" + cExt);
                // The HTML body points to this image through a cid: reference that has to match
                // ContentID.
                lnkResource.ContentId = ContentID;
                lnkResource.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                htmlView.LinkedResources.Add(lnkResource);
                return 1;
            }
            catch (Exception ex)
            {
                this.lastError = ex.Message;
                return -1;
            }

        }

        /***********************************************************************************************************
        * Enregistre le corpsdu message                                                                            *
        ************************************************************************************************************/
        public void validBody()
        {
            // This method has no try block, so an exception from Add goes straight to the caller
            // instead of into lastError.
            Email.AlternateViews.Add(htmlView);
            // Clearing the field means a second validBody adds nothing new, and AddImageBody then
            // fails until setBody is called again.
            htmlView = null;
        }


        /***********************************************************************************************************
        * Ajoute un pfichier zattaché                                                                                    *
        ************************************************************************************************************/
        public int AddAttachment(String FileName)
        {
            try
            {
                // The file is opened while the Attachment is built, so a missing path fails here,
                // and the handle stays open until Clear disposes the message.
                Attachment mailAttachment = new Attachment(FileName);
                this.Email.Attachments.Add(mailAttachment);
                return 1;
            }
            catch (Exception localException)
            {
                this.lastError = localException.Message;
                return -1;
            }
        }

		
        /***********************************************************************************************************
        * Réinitialise les informations du message                                                                 *
        ************************************************************************************************************/
        public int Clear()
        {
			try
			{
                 // Disposing the old message releases the streams of its attachments and linked
                 // resources before it is replaced; htmlView, showProgress and owin are left as
                 // they are.
                 this.Email.Dispose();
                 this.Email = new MailMessage();
                 this.smtp = null;
                 this.mailSent = false;
                 this.mailFailed = false;
                 this.lastError = "";
                 return 1;
			}
			catch (Exception localException)
			{
				this.lastError = localException.Message;
                return -1;
            }
		}

        /***********************************************************************************************************
        * Retourne la dernière erreur signalée                                                                     *
        ************************************************************************************************************/
        public string GetLastError()
        {
            return this.lastError;
        }
		
		/***********************************************************************************************************
        * Retourne si le mail a été envoyé                                                                         * 
        ************************************************************************************************************/
		public bool isSent()
		{
			return this.mailSent;
		}

        /// <summary>
        /// Called during the TLS handshake; a certificate without policy errors is accepted at
        /// once, and any other certificate is accepted only when the user answers Yes in the
        /// dialog.
        /// </summary>
        public static bool ValidateServerCertificate(object sender,
         X509Certificate certificate,
         X509Chain chain,
         SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (System.Windows.Forms.MessageBox.Show("The server certificate is not valid.\nAccept?",
             "Certificate Validation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
             == System.Windows.Forms.DialogResult.Yes)
            {
                return true;
            }

            return false;
        }

        /***********************************************************************************************************
        * Retourne si le mail a echoué                                                                             *
        ************************************************************************************************************/
        public bool hasFailed()
        {
            return this.mailFailed;
        }

        /// <summary>
        /// With the defaults the send goes to port 25 without SSL and runs asynchronously, so a
        /// return of 1 means only that the send was started; the outcome has to be read later
        /// through isSent, hasFailed and GetLastError.
        /// </summary>
        public int Send(String SMTP, int port = 25, String login = "", String password="", Boolean SSL = false, bool lshow = false, bool aSync = true)
        {
            
            // SMTP connection
            showProgress = lshow;
            smtp = new SmtpClient(SMTP, port);
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
            // Credentials are set even when login and password are left empty, so an empty user
            // name is still passed to the server.
            smtp.Credentials = new NetworkCredential(login, password);

            // ServicePointManager applies to the whole process, so this callback also decides
            // certificate checks for every other connection in the same process.
            ServicePointManager.ServerCertificateValidationCallback =
             new RemoteCertificateValidationCallback(ValidateServerCertificate);

            if (SSL)
            {
                
                smtp.EnableSsl = true;
                // The timeout is in milliseconds, so 20 seconds; without SSL the client keeps its
                // default.
                smtp.Timeout = 20000;
            }

            try
            {
                if (aSync)
                {
                    if (showProgress)
                    {
                        owin = new Win_SendingInProgress(this);
                        owin.ofrom = this;
                    }
                    // The handler is attached to this specific client, which is new for every
                    // Send, so it cannot fire for an earlier client.
                    smtp.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);
                    // Passing this as the user token lets SendCompletedCallback recover the Mail
                    // instance from e.UserState.
                    smtp.SendAsync(this.Email, this);
                    if (showProgress)
                    {
                        owin.Show();
                    }
                 }
                else
                {
                    smtp.Send(this.Email);
                    // In the synchronous path mailFailed is never set: a failure throws before
                    // this line, and the method returns -1 with the message in lastError.
                    this.mailSent = true;
                }
                return 1;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                return -1;
            }


        }

        private void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                Mail mailIs = (Mail)(e.UserState);
                SmtpClient localSMTP = (SmtpClient)sender;
                
               // A new delegate built on the same method and instance compares equal to the one
               // attached in Send, so this removes that subscription.
               localSMTP.SendCompleted -= new SendCompletedEventHandler(SendCompletedCallback);
 


                if (e.Cancelled)
                {
                    // When a cancellation also carries an error, the error text is used; if not, a
                    // fixed message is used.
                    string cancelMessage = e.Error != null ? e.Error.ToString() : "Sending cancelled.";
                    if (mailIs.showProgress)
                    {
                        System.Windows.Forms.MessageBox.Show(cancelMessage);
                    }
                    mailIs.lastError = cancelMessage;
                    mailIs.mailFailed = true;


                }
                // This check is separate from the cancelled branch, so when both apply, this text
                // replaces the cancel message in lastError.
                if (e.Error != null)
                {
                    if (mailIs.showProgress)
                    {
                        System.Windows.Forms.MessageBox.Show(e.Error.ToString());
                    }
                    mailIs.lastError = e.Error.ToString();
                    mailIs.mailFailed = true;
                }
                // This is reached after success, cancellation and error alike, so mailSent signals
                // that the attempt is over and mailFailed tells whether it failed.
                mailIs.mailSent = true;
                if (mailIs.showProgress)
                {
                    // owin exists only when showProgress was true at Send time, which is the same
                    // flag checked here.
                    mailIs.owin.Hide();
                }
            }
            catch (Exception ex)
            {
                // An exception inside the callback is shown to the user and not written to
                // lastError, so the flags can remain unset.
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        /***********************************************************************************************************
        * Annule l'envoi assynchrone                                                                               *
        ************************************************************************************************************/
        public void CancelSend()
        {
            try
            {
                if (this.smtp != null)
                {
                    // SendAsyncCancel finishes the pending send with Cancelled set, which sends
                    // control through SendCompletedCallback; before any Send, or after Clear, smtp
                    // is null and nothing happens.
                    this.smtp.SendAsyncCancel();
                }
            }
            catch (Exception ex)
            {
                this.lastError = ex.Message;
            }
        }
    }
}
