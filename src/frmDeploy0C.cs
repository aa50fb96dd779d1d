/*
 * Shows the license-agreement step of a setup wizard and reports the user's choice through the
 * form's DialogResult. On Load the form tries three locations for a license.rtf file in turn. It
 * shows the first one that exists, or a built-in RTF text carrying
 * ProgramDeploy.strApplicationName if none is found. Next, Cancel and Back each carry a
 * DialogResult (OK, Cancel and Abort) set in InitializeComponent. The FormClosing handler steps in
 * only for OK and keeps the form open until the accept radio button is checked. Messages go
 * through vLog, which hands them to CTrace.vLogMaster under this form's name and keeps any logging
 * failure from escaping.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Resources;
using System.Management;
using System.DirectoryServices;
using System.Windows.Forms;
using System.Drawing;

namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
	/// <summary>
	/// Summary description for frmDeploy0.
	/// </summary>
	public class frmDeploy0C : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Used by the Load, click and closing handlers; it passes the message on with the form's
		/// name as the source argument.
		/// </summary>
		private void vLog(string s1)
		{
			// The empty catch drops any exception from the logging call, so callers never need
			// their own try block around vLog and a logging failure cannot break a wizard step.
			try
			{
				CTrace.vLogMaster("frmDeploy0C",s1);
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Side image loaded from the form's resources in InitializeComponent; the panel and
		/// buttons are placed to its right.
		/// </summary>
		private System.Windows.Forms.PictureBox pictureBox1;
		/// <summary>
		/// Carries DialogResult.OK and is the form's AcceptButton, so pressing Enter acts like
		/// clicking it; frmDeploy0C_FormClosing then decides whether the form really closes.
		/// </summary>
		private System.Windows.Forms.Button btnNext;
		/// <summary>
		/// Carries DialogResult.Cancel and is the form's CancelButton, so Esc has the same effect;
		/// the closing check lets a Cancel result through.
		/// </summary>
		private System.Windows.Forms.Button btnCancel;
		/// <summary>
		/// Container for the license text box and the panel holding the two radio buttons.
		/// </summary>
		private System.Windows.Forms.Panel panel1;
		/// <summary>
		/// Its handler closes the form with DialogResult.Abort, a result the closing check does not
		/// block.
		/// </summary>
		private System.Windows.Forms.Button btnBack;
		/// <summary>
		/// Groups radioButton1 and optAccept in one container, so they behave as a single mutually
		/// exclusive pair.
		/// </summary>
		private System.Windows.Forms.Panel panel2;
		/// <summary>
		/// Starts false and is set true only in btnBack_Click.
		/// </summary>
		private bool bFormValid = false;

		/// <summary>
		/// Builds the controls only; the license text is filled in later, when the Load event runs
		/// frmDeploy0C_Load.
		/// </summary>
		public frmDeploy0C()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
        /// <summary>
        /// Read-only box that receives the license RTF during Load; it stays empty if loading
        /// throws.
        /// </summary>
        private System.Windows.Forms.RichTextBox richTextBox1;
        /// <summary>
        /// The decline choice; selecting it unchecks optAccept, which makes the closing check
        /// refuse an OK close.
        /// </summary>
        private System.Windows.Forms.RadioButton radioButton1;
        /// <summary>
        /// The only control frmDeploy0C_FormClosing reads: a close with an OK result goes through
        /// only while this is checked.
        /// </summary>
        private System.Windows.Forms.RadioButton optAccept;


		/// <summary>
		/// Resolves the license file by trying candidate paths in order, each one replacing the
		/// previous only when that one does not exist. It then fills richTextBox1 from the file, or
		/// from the inline RTF text if no candidate exists.
		/// </summary>
		private void frmDeploy0C_Load(object sender, System.EventArgs e)
		{
			// Any failure, including an unreadable file or text the RichTextBox rejects as RTF, is
			// logged and leaves the box unchanged, so the form still opens.
			try
			{
				// The first candidate is a relative path, so it resolves against the process's
				// current working directory, which may differ from the folder of the setup
				// executable.
				string strLicensePath = "license.rtf";
				// File.Exists returns false instead of throwing when a file is missing or its path
				// cannot be checked, so each fallback is reached without an exception.
				if (!System.IO.File.Exists(strLicensePath))
				{
					// Second candidate: the folder of the running assembly's file. For example, an
					// assembly at C:\Setup\deploy.exe gives C:\Setup\license.rtf.
					strLicensePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
					// GetDirectoryName drops the file name and its trailing separator, which is
					// why a backslash is added before license.rtf on the next line.
					string strAssemblyDir = System.IO.Path.GetDirectoryName(strLicensePath);
					strLicensePath = strAssemblyDir + "\\license.rtf";
				}
				// Third candidate is a fixed path under the Program Files special folder; for a
				// 32-bit process on 64-bit Windows that folder maps to the x86 Program Files
				// directory.
				if (!System.IO.File.Exists(strLicensePath))
				{
					// Built by plain concatenation of the special folder and a fixed product
					// subfolder, with no existence check here.
					strLicensePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Fabrikam Labs\\psIMAlert\\license.rtf";
				}
				// This check is needed because the Program Files candidate was assigned without
				// being tested.
				if (System.IO.File.Exists(strLicensePath))
				{
					// The whole file is read and must contain RTF markup; the Rtf setter rejects
					// plain text, which ends in the catch below and leaves the box empty.
					this.richTextBox1.Rtf = System.IO.File.ReadAllText(strLicensePath);
				}
				else
				{
					// Built-in fallback document. ProgramDeploy.strApplicationName is inserted as
					// raw RTF in the heading and in the software paragraph, so the name is
					// expected to hold no RTF control characters such as backslashes or braces.
					this.richTextBox1.Rtf = "{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang3081\\deflangfe3081\\deftab360{\\fonttbl{\\f0\\fswiss\\fprq2\\fcharset0 Tahoma;}}\r\n"+
"{\\*\\generator Msftedit 5.41.21.2500;}\\viewkind4\\uc1\\pard\\nowidctlpar\\sb120\\sa120\\b\\f0\\fs20 SOFTWARE LICENSE TERMS\\par\r\n"+
"\\pard\\brdrb\\brdrs\\brdrw10\\brsp20 \\nowidctlpar\\sb120\\sa120 " + ProgramDeploy.strApplicationName + "\\par\r\n"+
"\\pard\\nowidctlpar\\sb120\\sa120\\b0 These license terms are an agreement between Fabrikam Labs (or based on where you live, one of its affiliates) and you. Please read them. They apply to the software named above, which includes the media on which you received it, if any. Printed-paper license terms, which may come with the software, may replace or modify any on-screen license terms. The terms also apply to any Fabrikam Labs\\par\r\n"+
"\\pard\\nowidctlpar\\sb120\\sa120\\tx0\\'b7\\tab updates,\\par\r\n"+
"\\'b7\\tab supplements,\\par\r\n"+
"\\'b7\\tab Internet-based services, and\\par\r\n"+
"\\'b7\\tab support services\\par\r\n"+
"\\pard\\nowidctlpar\\sb120\\sa120 for this software, unless other terms accompany those items. If so, those terms apply.\\par\r\n"+
"\\b By using the software, you accept these terms. If you do not accept them, do not use the software. Instead, return it for a refund or credit.\\b0  If you cannot obtain a refund there, contact Fabrikam Labs for information about Fabrikam Labs\\rquote s refund policies. See www.fabrikam-labs.example.\\par\r\n"+
"\\b As described below, using the software also operates as your consent to the transmission of certain computer information during activation, validation and for Internet-based services.\\par\r\n"+
"\\pard\\brdrt\\brdrs\\brdrw10\\brsp20 \\nowidctlpar\\sb120\\sa120 If you comply with these license terms, you have the rights below for each license you acquire.\\par\r\n"+
"\\pard\\nowidctlpar\\sb120\\sa120\\tx360 1.\\tab OVERVIEW.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120 a.\\tab Software.\\b0  The software includes " + ProgramDeploy.strApplicationName + " Powershell SnapIn software.\\par\r\n"+
"\\b b.\\tab License Model. \\b0 The software is licensed on a per copy per computer basis. A computer is a physical hardware system with an internal storage device capable of running the software. A hardware partition or blade is considered to be a separate computer.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-720\\li720\\sb120\\sa120\\tx360\\b 2.\\tab INSTALLATION AND USE RIGHTS.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-362\\li720\\sb120\\sa120 a.\\tab One Copy per Computer.\\b0  You may install one copy of the software on one computer. That computer is the \\ldblquote licensed computer.\\rdblquote\\par\r\n"+
"\\b b.\\tab Licensed Computer. \\b0 You may use the software on any number of processors on the licensed computer. Unless otherwise provided in these license terms, you may not use the software on any other computer.\\par\r\n"+
"\\b c.\\tab Number of Users. \\b0 Unless otherwise provided in these license terms, any number of users may use the software at any time.\\par\r\n\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 3.\\tab ADDITIONAL LICENSING REQUIREMENTS AND/OR USE RIGHTS.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-362\\li720\\sb120\\sa120 a.\\tab Multiplexing. \\b0 Hardware or software you use to\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\'b7\\tab pool connections, or\\par\r\n"+
"\\'b7\\tab reduce the number of devices or users that directly access or use the software\\par\r\n"+
"\\pard\\nowidctlpar\\li720\\sb120\\sa120\\tx720 (sometimes referred to as \\ldblquote multiplexing\\rdblquote  or \\ldblquote pooling\\rdblquote ), does not reduce the number of licenses you need.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-362\\li720\\sb120\\sa120\\b b.\\tab Font Components. \\b0 While the software is running, you may use its fonts to display and print content. You may only\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\'b7\\tab embed fonts in content as permitted by the embedding restrictions in the fonts; and\\par\r\n"+
"\\'b7\\tab temporarily download them to a printer or other output device to print content.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-362\\li720\\sb120\\sa120\\b c.\\tab Icons, images and sounds.\\b0  While the software is running, you may use but not share its icons, images, sounds, and media. The sample images, sounds and media provided with the software are for your non-commercial use only.\\par\r\n"+
"\\b d.\\tab Use with Virtualization Technologies. \\b0 Instead of using the software directly on the licensed computer, you may install and use the software within only one virtual (or otherwise emulated) hardware system on the licensed computer.  \\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720\\b e.\\tab Storage.\\b0\\caps  \\caps0 You may store one copy of the software on a storage device, such as a network server. You may use that copy to install the software on any other computer to which a license has been assigned.\\par\r\n"+
"\\b f.\\tab Remote Access Technologies. \\b0 You may access and use the software installed on the licensed computer remotely from another device using remote access technologies as follows.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\tx360\\'b7\\tab\\ul Remote Desktop\\ulnone . The single primary user of the licensed computer may access a session from any other device using Remote Desktop or similar technologies. A \\ldblquote session\\rdblquote  means the experience of interacting with the software, directly or indirectly, through any combination of input, output and display peripherals. Other users may access a session from any device using these technologies.\\par\r\n"+
"\\'b7\\tab\\ul Other Access Technologies\\ulnone . You may use Remote Assistance or similar technologies to share an active session.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 4.\\tab MANDATORY ACTIVATION.\\par\r\n"+
"\\pard\\nowidctlpar\\li360\\sb120\\sa120\\tx360\\b0 Activation associates the use of the software with a specific computer. During activation, the software will send information about the software and the computer to Fabrikam Labs. This information includes the version, language and product key of the software, the Internet protocol address of the computer, and information derived from the hardware configuration of the computer. For more information, see http://www.fabrikam-labs.example/Activation. By using the software, you consent to the transmission of this information. If properly licensed, you have the right to use the version of the software installed during the installation process up to the time permitted for activation. \\b Unless the software is activated, you have no right to use the software after the time permitted for activation.\\b0  This is to prevent its unlicensed use. \\b You are not permitted to bypass or circumvent activation.\\b0  If the computer is connected to the Internet, the software may automatically connect to Fabrikam Labs for activation. You can also activate the software manually by Internet or Offline means. If you do so, Internet service charges may apply. Some changes to your computer components or the software may require you to reactivate the software. \\b The software will remind you to activate it until you do.\\b0\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 5.\\tab VALIDATION.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720 a.\\tab\\b0 Validation verifies that the software has been activated and is properly licensed. It also verifies that no unauthorized changes have been made to the validation, licensing, or activation functions of the software. Validation may also check for certain malicious or unauthorized software related to such unauthorized changes. A validation check confirming that you are properly licensed permits you to continue to use the software, certain features of the software or to obtain additional benefits. \\b You are not permitted to circumvent validation. \\b0 This is to prevent unlicensed use of the software. For more information, see see http://www.fabrikam-labs.example/Activation.\\par\r\n"+
"\\b b.\\tab\\b0 The software will from time to time perform a validation check of the software. The check may be initiated by the software or Fabrikam Labs. To enable the activation function and validation checks, the software may from time to time require updates or additional downloads of the validation, licensing or activation functions of the software. The updates or downloads are required for the proper functioning of the software and may be downloaded and installed without further notice to you. During or after a validation check, the software may send information about the software, the computer and the results of the validation check to Fabrikam Labs. This information includes, for example, the version and product key of the software, any unauthorized changes made to the validation, licensing or activation functions of the software, any related malicious or unauthorized software found and the Internet protocol address of the computer. Fabrikam Labs does not use the information to identify or contact you. By using the software, you consent to the transmission of this information. For more information about validation and what is sent during or after a validation check, see http://www.fabrikam-labs.example/Activation.\\par\r\n"+
"\\b c.\\tab\\b0 If, after a validation check, the software is found to be counterfeit, improperly licensed, a non-genuine product, or include unauthorized changes, the functionality and experience of using the software will be affected, for example:\\par\r\n"+
"\\pard\\nowidctlpar\\li720\\sb120\\sa120\\tx720 Fabrikam Labs may\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\tx1080\\'b7\\tab repair the software, remove, quarantine or disable any unauthorized changes that may interfere with the proper use of the software, including circumvention of the activation or validation functions of the software, or\\par\r\n"+
"\\'b7\\tab check and remove malicious or unauthorized software known to be related to such unauthorized changes, or\\par\r\n"+
"\\'b7\\tab provide notices that the software is improperly licensed or a non-genuine product\\par\r\n"+
"\\pard\\nowidctlpar\\li720\\sb120\\sa120\\tx720 and you may\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\tx1080\\'b7\\tab receive reminders to obtain a properly licensed copy of the software, or\\par\r\n"+
"\\'b7\\tab need to follow Fabrikam Labs\\rquote  instructions to be licensed to use the software and reactivate,\\par\r\n"+
"\\pard\\nowidctlpar\\li720\\sb120\\sa120\\tx720 and you may not be able to\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\tx1080\\'b7\\tab use or continue to use the software or some of the features of the software, or\\par\r\n"+
"\\'b7\\tab obtain certain updates or upgrades from Fabrikam Labs\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx360\\b d.\\tab\\b0 You may only obtain updates or upgrades for the software from Fabrikam Labs or authorized sources. For more information on obtaining updates from authorized sources see http://www.fabrikam-labs.example.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 6.\\tab SCOPE OF LICENSE.\\b0  The software is licensed, not sold. This agreement only gives you some rights to use the features included in the software edition you licensed. Fabrikam Labs reserves all other rights. Unless applicable law gives you more rights despite this limitation, you may use the software only as expressly permitted in this agreement. In doing so, you must comply with any technical limitations in the software that only allow you to use it in certain ways. You may not\\b\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720\\b0\\'b7\\tab work around any technical limitations in the software;\\par\r\n"+
"\\'b7\\tab reverse engineer, decompile or disassemble the software, except and only to the extent that applicable law expressly permits, despite this limitation;\\par\r\n"+
"\\'b7\\tab use components of the software to run applications not running on the software;\\par\r\n"+
"\\'b7\\tab make more copies of the software than specified in this agreement or allowed by applicable law, despite this limitation;\\par\r\n"+
"\\'b7\\tab publish the software for others to copy;\\par\r\n"+
"\\'b7\\tab rent, lease or lend the software; or\\par\r\n"+
"\\'b7\\tab use the software for commercial software hosting services.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 7.\\tab BACKUP COPY.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720 a.\\tab Media.\\b0  If you acquired the software on a disc or other media, you may make one backup copy of the media. You may use it only to reinstall the software on the licensed computer.\\par\r\n"+
"\\b b.\\tab Electronic Download. \\b0 If you purchased and downloaded the software online, you may make one copy of the software on a disc or other media in order to install the software on a computer. You may also use it to reinstall the software on the licensed computer.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 8.\\tab DOCUMENTATION. \\b0 Any person that has valid access to your computer or internal network may copy and use the documentation for your internal, reference purposes.\\par\r\n"+
"\\b 9.\\tab NOT FOR RESALE SOFTWARE. \\b0 You may not sell software marked as \\ldblquote NFR\\rdblquote  or \\ldblquote Not for Resale.\\rdblquote\\par\r\n"+
"\\b 10.\\tab PROOF OF LICENSE.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720 a.\\tab Genuine Proof of License. \\b0 If you acquired the software on a disc or other media, your proof of license is the genuine Fabrikam Labs certificate of authenticity label with the accompanying genuine product key, and your proof of purchase. If you purchased and downloaded the software online, your proof of license is the genuine Fabrikam Labs product key for the software which you received with your purchase, and your proof of purchase from an authorized electronic supplier of genuine Fabrikam Labs software. Proof of purchase may be subject to verification by your merchant\\rquote s records.\\par\r\n"+
"\\b b.\\tab\\b0 To identify genuine Fabrikam Labs software, see www.fabrikam-labs.example.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 11.\\tab TRANSFER TO ANOTHER COMPUTER.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720 a.\\tab\\b0 You may transfer the software and install it on another computer for your use. That computer becomes the licensed computer. You may not do so to share this license between computers.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 12.\\tab TRANSFER TO A THIRD PARTY.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720 a.\\tab\\b0 The first user of the software may make a one time transfer of the software and this agreement, by transferring the original media, the certificate of authenticity, the product key and the proof of purchase directly to a third party. The first user must remove the software before transferring it separately from the computer. The first user may not retain any copies of the software.\\par\r\n"+
"\\b b..\\tab Other Requirements. \\b0 Before any permitted transfer, the other party must agree that this agreement applies to the transfer and use of the software. \\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b 13.\\tab SUPPORT SERVICES. \\b0 Fabrikam Labs provides support services for the software as described at www.fabrikam-labs.example/support. If you are using software that is not properly licensed, you will not be entitled to receive support services.\\b\\par\r\n"+
"14.\\tab ENTIRE AGREEMENT. \\b0 This agreement (including the warranty below), additional terms (including any printed-paper license terms that accompany the software and may modify or replace some or all of these terms), and the terms for supplements, updates, Internet-based services and support services that you use, are the entire agreement for the software and support services.\\par\r\n"+
"\\b 15.\\tab LEGAL EFFECT. \\b0 This agreement describes certain legal rights. You may have other rights under the laws of your state or country. You may also have rights with respect to the party from whom you acquired the software. This agreement does not change your rights under the laws of your state or country if the laws of your state or country do not permit it to do so.\\par\r\n"+
"\\b 16.\\tab LIMITATION ON AND EXCLUSION OF DAMAGES. You can recover from Fabrikam Labs and its suppliers only direct damages up to the amount you paid for the software. You cannot recover any other damages, including consequential, lost profits, special, indirect or incidental damages.\\par\r\n"+
"\\pard\\nowidctlpar\\li360\\sb120\\sa120\\tx360\\b0 This limitation applies to\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx360\\'b7\\tab anything related to the software, services, content (including code) on third party Internet sites, or third party programs; and\\par\r\n"+
"\\'b7\\tab claims for breach of contract, breach of warranty, guarantee or condition, strict liability, negligence, or other tort to the extent permitted by applicable law.\\par\r\n"+
"\\pard\\nowidctlpar\\li360\\sb120\\sa120\\tx360 It also applies even if\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720\\'b7\\tab repair, replacement or a refund for the software does not fully compensate you for any losses; or\\par\r\n"+
"\\'b7\\tab Fabrikam Labs knew or should have known about the possibility of the damages.\\par\r\n"+
"\\pard\\nowidctlpar\\li360\\sb120\\sa120\\tx360 Some states do not allow the exclusion or limitation of incidental or consequential damages, so the above limitation or exclusion may not apply to you. They also may not apply to you because your country may not allow the exclusion or limitation of incidental, consequential or other damages.\\par\r\n"+
"\\pard\\nowidctlpar\\sb120\\sa120\\page\\b *******************************************************************************\\par\r\n"+
"\\pard\\nowidctlpar\\sb120\\sa120\\qc LIMITED WARRANTY\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360 A.\\tab LIMITED WARRANTY. \\b0 If you follow the instructions and the software is properly licensed, the software will perform substantially as described in the Fabrikam Labs materials that you receive in or with the software.\\b\\par\r\n"+
"B.\\tab TERM OF WARRANTY; WARRANTY RECIPIENT; LENGTH OF ANY IMPLIED WARRANTIES. The limited warranty covers the software for one year after acquired by the first user. If you receive supplements, updates, or replacement software during that year, they will be covered for the remainder of the warranty or 30 days, whichever is longer.\\b0  If the first user transfers the software, the remainder of the warranty will apply to the recipient.\\par\r\n"+
"\\pard\\nowidctlpar\\li360\\sb120\\sa120\\tx360\\b To the extent permitted by law, any implied warranties, guarantees or conditions last only during the term of the limited warranty.\\b0  Some states do not allow limitations on how long an implied warranty lasts, so these limitations may not apply to you. They also might not apply to you because some countries may not allow limitations on how long an implied warranty, guarantee or condition lasts.\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360\\b C.\\tab EXCLUSIONS FROM WARRANTY. \\b0 This warranty does not cover problems caused by your acts (or failures to act), the acts of others, or events beyond Fabrikam Labs\\rquote  reasonable control.\\par\r\n"+
"\\b D.\\tab REMEDY FOR BREACH OF WARRANTY. Fabrikam Labs will repair or replace the software at no charge. If Fabrikam Labs cannot repair or replace it, Fabrikam Labs will refund the amount shown on your receipt for the software. It will also repair or replace supplements, updates and replacement software at no charge. If Fabrikam Labs cannot repair or replace them, it will refund the amount you paid for them, if any. You must uninstall the software and return any media and other associated materials to Fabrikam Labs with proof of purchase to obtain a refund. These are your only remedies for breach of the limited warranty.\\par\r\n"+
"E.\\tab CONSUMER RIGHTS NOT AFFECTED. You may have additional consumer rights under your local laws, which this agreement cannot change.\\par\r\n"+
"F.\\tab WARRANTY PROCEDURES. \\b0 You need proof of purchase for warranty service.\\b\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li720\\sb120\\sa120\\tx720\\b0  For warranty service or information about how to obtain a refund for software acquired contact Fabrikam Labs at http://www.fabrikam-labs.example/ContactUs\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li1080\\sb120\\sa120\\tx1080\\'b7\\tab  \\b\\par\r\n"+
"\\pard\\nowidctlpar\\fi-360\\li360\\sb120\\sa120\\tx360 G.\\tab NO OTHER WARRANTIES. The limited warranty is the only direct warranty from Fabrikam Labs. Fabrikam Labs gives no other express warranties, guarantees or conditions. Where allowed by your local laws, Fabrikam Labs excludes implied warranties of merchantability, fitness for a particular purpose and non-infringement.\\b0  If your local laws give you any implied warranties, guarantees or conditions, despite this exclusion, your remedies are described in the Remedy for Breach of Warranty clause above, to the extent permitted by your local laws.\\par\r\n"+
"\\b H.\\tab LIMITATION ON AND EXCLUSION OF DAMAGES FOR BREACH OF WARRANTY. The Limitation on and Exclusion of Damages clause above applies to breaches of this limited warranty.\\par\r\n"+
"\\pard\\nowidctlpar\\li360\\sb120\\sa120\\tx360 This warranty gives you specific legal rights, and you may also have other rights which vary from state to state. You may also have other rights which vary from country to country.\\par\r\n"+
"}\r\n ";
				}
			}
			catch( System.Exception excep )
			{
				// Only the exception message is recorded; the exception type and stack trace are
				// not passed to vLog.
				this.vLog(	"frmDeploy0C_Load() Exception. More information: " + excep.Message );
			}
		}

		/// <summary>
		/// Left empty because the button's DialogResult.Cancel alone sets the form's result, and
		/// frmDeploy0C_FormClosing lets any non-OK result close the form.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
		}


		/// <summary>
		/// Only logs; closing is driven by the button's DialogResult.OK, so this entry is written
		/// on every click, including clicks the closing check then refuses.
		/// </summary>
		private void btnNext_Click(object sender, System.EventArgs e)
		{
			vLog("btnNext_Click() Next.");
		}

		/// <summary>
		/// Ends the dialog with Abort, a result distinct from both OK and Cancel.
		/// </summary>
		private void btnBack_Click(object sender, System.EventArgs e)
		{
			// Set before Close so the flag already holds true while the closing events run.
			bFormValid = true;
			// Abort skips the acceptance check in frmDeploy0C_FormClosing, so going back needs no
			// radio button to be chosen.
			this.DialogResult = System.Windows.Forms.DialogResult.Abort;
			// Close raises FormClosing with the Abort result already in place.
			this.Close();
		}

		/// <summary>
		/// Applies the acceptance rule at closing time, which covers both a click on Next and the
		/// Enter key through AcceptButton. Results other than OK, such as Cancel or Abort, close
		/// the form without any check.
		/// </summary>
		private void frmDeploy0C_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			//form type...
			if( this.DialogResult == DialogResult.OK )
			{
				// Reads the radio button at the moment of closing, so the user can change the
				// choice any number of times before pressing Next.
				if( !this.optAccept.Checked )
				{//form cancelled/closed...
					e.Cancel = true;
				}
				else
				{
					// Logged only once the close is allowed, unlike the entry written by
					// btnNext_Click on every click.
					this.vLog("frmDeploy0C_FormClosing() Next.");
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// disposing is true only on an explicit Dispose call; on the finalizer path, managed
			// objects are left alone.
			if( disposing )
			{
				// Nothing assigns components, so this check guards against null.
				if(components != null)
				{
					// Releases any components held in the designer container when one exists.
					components.Dispose();
				}
			}
			// The base Form call releases the child controls and the window handle, and must run
			// on both the disposing and finalizer paths.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDeploy0C));
			this.btnNext = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.richTextBox1 = new System.Windows.Forms.RichTextBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this.radioButton1 = new System.Windows.Forms.RadioButton();
			this.optAccept = new System.Windows.Forms.RadioButton();
			this.btnBack = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			//
			// btnNext
			//
			this.btnNext.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnNext.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnNext.Location = new System.Drawing.Point(444, 428);
			this.btnNext.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(87, 28);
			this.btnNext.TabIndex = 2;
			this.btnNext.Text = "&Next>";
			this.btnNext.UseVisualStyleBackColor = true;
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			//
			// btnCancel
			//
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnCancel.Location = new System.Drawing.Point(257, 428);
			this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(87, 28);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			//
			// panel1
			//
			this.panel1.Controls.Add(this.richTextBox1);
			this.panel1.Controls.Add(this.panel2);
			this.panel1.Location = new System.Drawing.Point(189, 15);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(342, 404);
			this.panel1.TabIndex = 5;
			//
			// richTextBox1
			//
			this.richTextBox1.Location = new System.Drawing.Point(16, 14);
			this.richTextBox1.Name = "richTextBox1";
			this.richTextBox1.ReadOnly = true;
			this.richTextBox1.Size = new System.Drawing.Size(306, 307);
			this.richTextBox1.TabIndex = 3;
			this.richTextBox1.Text = "";
			//
			// panel2
			//
			this.panel2.Controls.Add(this.radioButton1);
			this.panel2.Controls.Add(this.optAccept);
			this.panel2.Location = new System.Drawing.Point(16, 327);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(244, 58);
			this.panel2.TabIndex = 2;
			//
			// radioButton1
			//
			this.radioButton1.AutoSize = true;
			this.radioButton1.Location = new System.Drawing.Point(12, 35);
			this.radioButton1.Name = "radioButton1";
			this.radioButton1.Size = new System.Drawing.Size(189, 20);
			this.radioButton1.TabIndex = 1;
			this.radioButton1.TabStop = true;
			this.radioButton1.Text = "&I do not accept these terms.";
			this.radioButton1.UseVisualStyleBackColor = true;
			//
			// optAccept
			//
			this.optAccept.AutoSize = true;
			this.optAccept.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.optAccept.Location = new System.Drawing.Point(12, 9);
			this.optAccept.Name = "optAccept";
			this.optAccept.Size = new System.Drawing.Size(157, 20);
			this.optAccept.TabIndex = 0;
			this.optAccept.TabStop = true;
			this.optAccept.Text = "I &accept these terms.";
			this.optAccept.UseVisualStyleBackColor = true;
			//
			// btnBack
			//
			this.btnBack.DialogResult = System.Windows.Forms.DialogResult.Abort;
			this.btnBack.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnBack.Location = new System.Drawing.Point(350, 428);
			this.btnBack.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.btnBack.Name = "btnBack";
			this.btnBack.Size = new System.Drawing.Size(87, 28);
			this.btnBack.TabIndex = 6;
			this.btnBack.Text = "<&Back";
			this.btnBack.UseVisualStyleBackColor = true;
			this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
			//
			// pictureBox1
			//
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, -1);
			this.pictureBox1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(168, 473);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			//
			// frmDeploy0C
			//
			this.AcceptButton = this.btnNext;
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(551, 470);
			this.ControlBox = false;
			this.Controls.Add(this.btnBack);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.pictureBox1);
			this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(557, 495);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(557, 495);
			this.Name = "frmDeploy0C";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "psIMAlert Deployment Wizard - Licensing Agreement Acknowledgement";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmDeploy0C_FormClosing);
			this.Load += new System.EventHandler(this.frmDeploy0C_Load);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
