/*
 * Shows smart card prompts (notification, card insertion, PIN entry, PIN-pad PIN entry and PIN
 * change) in one reusable form that implements ICardDialogs. Each public dialog method resets the
 * form and then appends the panels it needs, in display order, to a shared list. A wrapup step
 * stacks those panels and sizes the window before the modal show. The DialogState set at show time
 * tells the timer, key and card events what to do, and a per-show timer either closes the dialog
 * on timeout or, for PIN-pad entry, polls a key getter. Card insert and removal calls can come
 * from other threads and are passed to the form's thread before they close the dialog.
 */
namespace Galvira.SmartCard
{
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

#region	APPLICATION

// This class implements the ICardDialogs interface.

public class
					CardDialogsForm						:	Form,

													ICardDialogs
{

public						CardDialogsForm				()
{
	// Default timeouts in seconds; the dialogs multiply them by 1000 when the timer is armed.
	dn_insertTimeout		=	30;
	dn_pinTimeout			=	30;
	dn_pinDigitTimeout		=	5;
	dn_notificationTimeout	=	5;

	this.SuspendLayout();

	InitializeComponent();

	this.ResumeLayout();

	// The default heading icon is kept apart so HeadingIcon can return to it when the user icon is
	// cleared.
	dn_headingIconDefault	=	CardDialogsForm__From_assembly_manifest_stream
								(   "cardinsert.ico"   );

	ImageList
			vnImages		=
			new ImageList();
	// The order of the images is relied on elsewhere: 0 error, 1 warning, 2 information (the codes
	// Notify maps icon types to), and 3 the card heading icon used by every other dialog and
	// replaced by HeadingIcon.
	vnImages.ColorDepth		=	ColorDepth.Depth32Bit;
	vnImages.ImageSize		=	new Size(32, 32);
	vnImages.Images.Add(	CardDialogsForm__From_assembly_manifest_stream
								(   "error.ico"   )				);
	vnImages.Images.Add(	CardDialogsForm__From_assembly_manifest_stream
								(   "warning.ico"   )			);
	vnImages.Images.Add(	CardDialogsForm__From_assembly_manifest_stream
								(   "information.ico"   )		);
	vnImages.Images.Add
	(	dn_headingIconDefault							);
	dz_headingIconPanel.Icons
	=	vnImages;
}

protected override void		Dispose							(	bool	iDisposing	)
{
	if
	(	iDisposing	)
	{
		// Stops and releases any timer still left from a dialog, so no Tick reaches a disposed
		// form.
		CardDialogsForm__Dispose_timer();
	}
	base.Dispose(iDisposing);
}

#region	Icon and Text

// To change the icon at the left of the headings, set HeadingIcon.

public Icon					HeadingIcon
{
get
{
	// A null user icon means the default one is in use.
	return	dn_headingIconUser
	==		null
	?		dn_headingIconDefault
	:		dn_headingIconUser;
}
set
{
	// Setting the same reference again skips redrawing the image list slot.
	if
	(	value
	==	dn_headingIconUser	)
	{
		return;
	}

	dn_headingIconUser		=	value;

	// Slot 3 is the heading icon slot, so replacing it changes the icon on every later card
	// dialog; setting null puts the default back.
	dz_headingIconPanel.Icons.Images[3]
	=	(  dn_headingIconUser == null
		?  dn_headingIconDefault
		:  dn_headingIconUser  ).ToBitmap();
}
}

// To change the timeouts, set the timeout properties (in seconds).

public int					InsertTimeout
{
get
{
	return	dn_insertTimeout;
}
set
{
	// Zero is accepted and means no timer is armed for that dialog, because
	// CardDialogsForm__Event_Setup only starts one for a positive interval.
	if
	(	value < 0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dn_insertTimeout		=	value;
}
}

public int					PinTimeout
{
get
{
	return	dn_pinTimeout;
}
set
{
	if
	(	value < 0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dn_pinTimeout			=	value;
}
}

public int					PinDigitTimeout
{
get
{
	return	dn_pinDigitTimeout;
}
set
{
	if
	(	value < 0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dn_pinDigitTimeout		=	value;
}
}

public int					NotificationTimeout
{
get
{
	return	dn_notificationTimeout;
}
set
{
	if
	(	value < 0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dn_notificationTimeout	=	value;
}
}

// To change the default wording of the prompts, set the label properties.

public string				EnterPinLabel
{
get
{
	return	dv_enterPinLabel.Text;
}
set
{
	// Null throws ArgumentNullException and an empty string throws ArgumentOutOfRangeException;
	// the other prompt label setters follow the same rule.
	if
	(	value
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	value.Length
	==	0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dv_enterPinLabel.Text	= 	value;
}
}

public string				EnterOldPinLabel
{
get
{
	return	dv_enterOldPinLabel.Text;
}
set
{
	if
	(	value
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	value.Length
	==	0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dv_enterOldPinLabel.Text	=	value;
}
}

public string				EnterNewPinLabel
{
get
{
	return	dv_enterNewPinLabel.Text;
}
set
{
	if
	(	value
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	value.Length
	==	0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dv_enterNewPinLabel.Text	=	value;
}
}

public string				RepeatNewPinLabel
{
get
{
	return	dv_repeatNewPinLabel.Text;
}
set
{
	if
	(	value
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	value.Length
	==	0	)
	{
		throw new ArgumentOutOfRangeException();
	}

	dv_repeatNewPinLabel.Text	=	value;
}
}

// To change the default wording of the buttons, set OKLabel or CancelLabel.

public string				OKLabel
{
get
{
	return	dv_okButton.Text;
}
set
{
	if
	(	value
	==	null	)
	{
		throw new ArgumentNullException();
	}
	// Button labels reject the empty string with ArgumentException instead of
	// ArgumentOutOfRangeException.
	if
	(	value
	==	""	)
	{
		throw new ArgumentException();
	}

	dv_okButton.Text		=	value;
}
}

public string				CancelLabel
{
get
{
	return	dv_cancelButton.Text;
}
set
{
	if
	(	value
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	value
	==	""	)
	{
		throw new ArgumentException();
	}

	dv_cancelButton.Text	=	value;
}
}

#endregion

#region	Background Color

// The default background color of the bottom panel is pale gray.

public Color				FooterBackColor
{
get
{
	return	dz_footerPanel.BackColor;
}
set
{
	dz_footerPanel.BackColor
	=	value;
}
}

#endregion

#region	Dialogs

public DialogResult			Notify							(	IWin32Window	iOwner,
																MessageBoxIcon	iIconType,
																string			iHeading,
																string			iPrompt	)
{
	if
	(	iHeading		==	null
	||	iPrompt			==	null	)
	{
		throw new ArgumentNullException();
	}

	// Icon types other than Error, Exclamation and Information keep -1, which hides the heading
	// icon and moves the heading text left to x=16.
	int						vnType						=	-1;

	switch
	(	iIconType	)
	{
	case MessageBoxIcon.Error:

		vnType				=	0;
		break;

	case MessageBoxIcon.Exclamation:

		vnType				=	1;
		break;

	case MessageBoxIcon.Information:

		vnType				=	2;
		break;
	}

	// Setup must come first: it clears the panel list that each later Prepare step appends to, and
	// the append order is the top-to-bottom order on screen.
	CardDialogsForm__Prepare_dialog_setup();

	CardDialogsForm__Prepare_dialog_headings(vnType, iHeading, iPrompt);

	CardDialogsForm__Prepare_dialog_ok_and_cancel(true, false);
	CardDialogsForm__Prepare_dialog_wrapup();

	// In the Idle state any timer tick cancels, so an unanswered notification closes with Cancel
	// after NotificationTimeout seconds; the OK button returns OK.
	return	CardDialogsForm__Show
			(iOwner, DialogState.Idle, dn_notificationTimeout * 1000);
}

public DialogResult			InsertCard						(	IWin32Window	iOwner,
																string			iHeading,
																string			iPrompt,
																string[]		iReaderNames	)
{
	CardDialogsForm__Prepare_dialog_setup();

	CardDialogsForm__Prepare_dialog_headings
	(	3,	iHeading,	iPrompt	);

	// A null list skips the reader panel; otherwise each name goes on its own line.
	if
	(	iReaderNames
	!=	null	)
	{
		CardDialogsForm__Prepare_dialog_reader_or_reasons(iReaderNames);
	}

	CardDialogsForm__Prepare_dialog_ok_and_cancel(true, true);
	CardDialogsForm__Prepare_dialog_wrapup();

	// Returns Yes when OnCardInserted fires during the wait, OK or Cancel from the buttons, and
	// Cancel on timeout.
	return	CardDialogsForm__Show(iOwner,
								DialogState.WaitingForCard, dn_insertTimeout * 1000);
}

public DialogResult			EnterPin						(	IWin32Window	iOwner,

																CardPinControl	iPinControl,
																string			iHeading,
																string			iPrompt,
																string			iReaderName,
																out string		oPin			)
{
	CardDialogsForm__Prepare_dialog_setup();

	// The headings panel is added only when both heading and prompt are given; otherwise the
	// dialog shows only the PIN row and the buttons.
	if
	(	(	iHeading
		!=	null	)
	&&	(	iPrompt
		!=	null	)					)
	{
		CardDialogsForm__Prepare_dialog_headings
		(	3,	iHeading,	iPrompt	);
	}

	// The last argument leaves the box editable; the IsAlphanumeric flag decides whether
	// CardDialogsForm__On_key_press filters the keys.
	CardDialogsForm__Prepare_dialog_control
	(	iPinControl.MinLength,		iPinControl.MaxLength,
		iPinControl.IsAlphanumeric,	false				  );

	if
	(	iReaderName
	!=	null	)
	{
		CardDialogsForm__Prepare_dialog_reader_or_reasons(iReaderName);
	}

	CardDialogsForm__Prepare_dialog_ok_and_cancel(true, true);
	CardDialogsForm__Prepare_dialog_wrapup();

	DialogResult
			vnResult;

	// Puts the caret in the PIN box when the dialog opens.
	this.ActiveControl	=	dv_pinBox;
	try
	{
		vnResult			=	CardDialogsForm__Show
								(	iOwner,
									DialogState.EnterPin2,
									dn_pinTimeout * 1000	);

		// The PIN is handed out only on OK; Cancel, a timeout or card removal yield null.
		oPin				=	(  vnResult == DialogResult.OK
								?  dv_pinBox.Text
								:  null  );
	}
	finally
	{
		// Clears the PIN from the text box on every exit, including an exception from the show.
		dv_pinBox.Text		=	"";
	}

	return	vnResult;
}

public DialogResult			EnterPinSecure					(	IWin32Window	iOwner,

																CardPinControl	iPinControl,
																CardGetKeyPressedEventHandler
																				iGetKeyPressed,
																string			iHeading,
																string			iPrompt,
																string			iReaderName,
																bool			iCanCancel		)
{
	// Unlike EnterPin and ChangePin, this dialog checks its arguments and needs both headings.
	if
	(	iPinControl
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	iGetKeyPressed
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	iHeading
	==	null	)
	{
		throw new ArgumentNullException();
	}
	if
	(	iPrompt
	==	null	)
	{
		throw new ArgumentNullException();
	}

	// Both fields are read by the timer tick during the show, so they must be set before
	// CardDialogsForm__Show.
	dn_mustConfirm							=	iPinControl.MustConfirm;
	dn_getKeyPressed						=	iGetKeyPressed;

	CardDialogsForm__Prepare_dialog_setup();

	CardDialogsForm__Prepare_dialog_headings
	(	3,	iHeading,	iPrompt	);

	// The box is made read-only because digits come from the reader's key getter and show only as
	// placeholder characters, never as the real PIN.
	CardDialogsForm__Prepare_dialog_control
	(	iPinControl.MinLength,	iPinControl.MaxLength,
		true,					true					);

	if
	(	iReaderName
	!=	null	)
	{
		CardDialogsForm__Prepare_dialog_reader_or_reasons(iReaderName);
	}

	// OK is never shown because the PIN pad confirms the entry. If iCanCancel is also false, no
	// footer panel is added at all.
	CardDialogsForm__Prepare_dialog_ok_and_cancel(false, iCanCancel);
	CardDialogsForm__Prepare_dialog_wrapup();

	// The timeout here is a 25 ms poll interval for the key getter, not a dialog timeout, so the
	// secure dialog never closes just because time ran out.
	DialogResult
			vnResult						=	CardDialogsForm__Show
												(	iOwner,
													DialogState.EnterSecurePin,
													EnterSecurePinAdapterTimeout	);

	dv_pinBox.Text							=	null;

	// Drops the getter so no later tick calls back into the caller.
	dn_getKeyPressed				=	null;

	return	vnResult;
}

public DialogResult			ChangePin						(	IWin32Window	iOwner,

																CardPinControl	iPinControl,
																string			iHeading,
																string			iPrompt,
																string			iReaderName,
																out string		oOldPin,
																out string		oNewPin			)
{
	CardDialogsForm__Prepare_dialog_setup();

	// Only the prompt is checked, so a null heading with a non-null prompt still adds the headings
	// panel.
	if
	(	iPrompt
	!=	null	)
	{
		CardDialogsForm__Prepare_dialog_headings
		(	3,	iHeading,	iPrompt	);
	}

	CardDialogsForm__Prepare_dialog_control_2
	(	iPinControl.MinLength,	iPinControl.MaxLength,
		iPinControl.IsAlphanumeric							);

	if
	(	iReaderName
	!=	null	)
	{
		CardDialogsForm__Prepare_dialog_reader_or_reasons(iReaderName);
	}

	CardDialogsForm__Prepare_dialog_ok_and_cancel(true, true);
	CardDialogsForm__Prepare_dialog_wrapup();

	DialogResult
			vnResult;

	// The caret starts in the current-PIN box.
	this.ActiveControl	=	dv_oldPinBox;
	try
	{
		vnResult			=	CardDialogsForm__Show
								(	iOwner,
									DialogState.ChangePin2,
									dn_pinTimeout * 1000	);

		if
		(	vnResult
		==	DialogResult.OK	)
		{
			// The OK button only checks that the new and repeated PINs have equal length, so two
			// different PINs of the same length are caught here and reported as Abort with both
			// outputs null.
			if
			(	dv_newPinBox.Text
			!=	dv_repeatNewPinBox.Text	)
			{
				oOldPin		=	null;
				oNewPin		=	null;

				vnResult	=	DialogResult.Abort;		// New PINs differ
			}
			else
			{
				oOldPin		=	dv_oldPinBox.Text;
				oNewPin		=	dv_newPinBox.Text;
			}
		}
		else
		{
			oOldPin			=	null;
			oNewPin			=	null;
		}
	}
	finally
	{
		// All three boxes are cleared on every exit so no PIN text stays in the reused form.
		dv_oldPinBox.Text	=	"";
		dv_newPinBox.Text	=	"";
		dv_repeatNewPinBox.Text
							=	"";
	}

	return	vnResult;
}

#endregion

#region	Event Adapters

public void					OnCardInserted					(							)
{
	// Only the card-wait dialog reacts; at other times an insertion is ignored.
	if
	(	dn_eventType
	!=	DialogState.WaitingForCard	)
	{
		return;
	}

	// Card events can come from another thread, so the call is queued onto the form's thread and
	// runs again there, where the state check is repeated.
	if
	(	InvokeRequired	)
	{
		BeginInvoke(new MethodInvoker(OnCardInserted));

		return;
	}

	// Setting DialogResult on a modal form closes it, so InsertCard returns Yes.
	DialogResult				=	DialogResult.Yes;
}

public void					OnCardRemoved					(							)
{
	// Removal cancels only the PIN dialogs and the CardRemoved state; notifications and the card
	// wait are left open.
	if
	(	dn_eventType
	!= 	DialogState.EnterPin2
	&&	dn_eventType
	!=	DialogState.EnterSecurePin
	&&	dn_eventType
	!=	DialogState.ChangePin2
	&&	dn_eventType
	!=	DialogState.CardRemoved	)
	{
		return;
	}

	if
	(	InvokeRequired	)
	{
		BeginInvoke(new MethodInvoker(OnCardRemoved));

		return;
	}

	CardDialogsForm__Event_Cancel();
}

#endregion

#region	Events

private void				CardDialogsForm__On_timer_tick			(	Object			iSender,
																	EventArgs		iArgs		)
{
	// In the PIN-pad state the tick is a poll of the reader's keys; in every other state a tick
	// means the timeout ran out and the dialog cancels.
	if
	(	dn_eventType
	==	DialogState.EnterSecurePin	)
	{
		if
		(	dn_getKeyPressed
		!=	null	)
		// Indeed there is a getter.
		{
			// Each tick reads at most one key code, so with the 25 ms poll the getter is asked
			// about 40 times a second.
			byte
					vnKeyTyped		=	dn_getKeyPressed(this, EventArgs.Empty);

			switch
			(	vnKeyTyped	)
			{
			case 0:

				// 00 means no key was pressed, ignore this event.

				return;

			case 8:

				// 08 means you must delete the last PIN digit typed.

				if
				(	dv_pinBox.TextLength
				>	0	)
				{
					dv_pinBox.Text	=	dv_pinBox.Text.Substring
										(	0,
											dv_pinBox.TextLength - 1	);

					dv_pinBox.SelectionStart
									=	dv_pinBox.TextLength;
				}

				return;

			case 10:

				// 0A means you must delete all PIN digits typed.

				dv_pinBox.Text		=	null;

				return;

			case 13:
			case 14:
				// 0D or 0E means the OK button was pressed.

				CardDialogsForm__Event_OK();

				return;

			case 27:
			case 64:

				// 1B or 40 means the Cancel button was pressed.

				CardDialogsForm__Event_Cancel();

				return;

			case 43:

				// 2B means a PIN digit was typed; show a placeholder for it.

				dv_pinBox.AppendText("-");

				// With no confirmation required, the dialog accepts as soon as the placeholder
				// count reaches MaxLength. For example, MaxLength 6 closes with OK on the sixth
				// digit.
				if
				(	!dn_mustConfirm
				&&	dv_pinBox.TextLength
				==	dv_pinBox.MaxLength	)
				// The max number of digits has been entered.
				{
					CardDialogsForm__Event_OK();
				}

				return;

			case  9:
			case 11:
			case 12:

				// 09, 0B or 0C means special keys other than the delete keys.

				return;
			}
		}

		// Unlisted key codes and a missing getter end here without closing the dialog.
		return;
	}

	CardDialogsForm__Event_Cancel();
}

private void				CardDialogsForm__On_key_press			(	Object						iSender,
																		KeyPressEventArgs			iArgs		)
{
	// Every key press rearms the timer with the per-digit timeout, so once typing starts the
	// dialog closes PinDigitTimeout seconds after the last key, not PinTimeout after opening.
	int							vnTimeout
								=	dn_pinDigitTimeout * 1000;

	CardDialogsForm__On_pin_timer_changed(vnTimeout);

	// When the PIN is not alphanumeric, any character missing from GoodReaderPINCharacters is
	// marked handled and never reaches the box.
	if
	(	!dn_inputEnabled
	&&	(  GoodReaderPINCharacters.IndexOf(iArgs.KeyChar) < 0 )	)
	{
		iArgs.Handled	=	true;
	}
}

private void				CardDialogsForm__On_text_change_box		(	Object			iSender,
																		EventArgs		iArgs		)
{
	// Each edit rechecks whether the OK button may be enabled.
	CardDialogsForm__Event_IsOKButtonEnabled();
}

#endregion

#region	CONTROLS

/// <summary>
/// Icons are embedded resources named IconFiles + "." + file name and are loaded at 32×32; the
/// stream is disposed when the using block ends.
/// </summary>
private static Icon			CardDialogsForm__From_assembly_manifest_stream
								(	string					iFileName		)
{
	using
	(	Stream
		vnIconResource	=
		Assembly.GetExecutingAssembly().
		GetManifestResourceStream(IconFiles + "." + iFileName)
	)
	{
		return	new Icon(vnIconResource, 32, 32);
	}
}

private void				InitializeComponent				(							)
{
	dz_headingPanel			=	new Panel();

	// IconStrip paints one image from the shared image list; the icon shown is chosen by
	// IconIndex.
	dz_headingIconPanel		=	new IconStrip();

	dz_headingLabel			=	new Label();
	dz_subHeadingLabel		=	new Label();

	dz_headingPanel.SuspendLayout();

	dz_headingPanel.Size	=	new Size(468, 80);

	dz_headingIconPanel.Bounds
							=	new Rectangle(16, 0, 32, 32);

	dz_headingLabel.Font	=	new Font(this.Font.Name, 12.75F);
	dz_headingLabel.ForeColor
							=	Color.FromArgb(0, 0x33, 0x99);
	// UseMnemonic false makes an ampersand in a heading show as text instead of marking an access
	// key.
	dz_headingLabel.UseMnemonic
							=	false;
	dz_headingLabel.TextAlign
							=	ContentAlignment.TopLeft;
	dz_headingLabel.Anchor	=	AnchorStyles.Top | AnchorStyles.Left
								| AnchorStyles.Right;

	dz_subHeadingLabel.ForeColor
							=	Color.FromArgb(0x40, 0x40, 0x40);
	dz_subHeadingLabel.UseMnemonic
							=	false;
	dz_subHeadingLabel.TextAlign
							=	ContentAlignment.TopLeft;
	dz_subHeadingLabel.Anchor
							=	AnchorStyles.Top | AnchorStyles.Left
								| AnchorStyles.Right;

	dz_headingPanel.Controls.Add(dz_headingIconPanel);
	dz_headingPanel.Controls.Add(dz_headingLabel);
	dz_headingPanel.Controls.Add(dz_subHeadingLabel);

	dz_headingPanel.ResumeLayout(false);

	dz_pinBoxPanel			=	new Panel();

	dv_enterPinLabel		=	new Label();
	dv_pinBox				=	new TextBox();

	dz_pinBoxPanel.SuspendLayout();

	dz_pinBoxPanel.Size		=	new Size(468, 20);

	dv_enterPinLabel.Bounds	=	new Rectangle(64, 0, 196, 20);
	dv_enterPinLabel.TextAlign
							=	ContentAlignment.MiddleLeft;
	dv_enterPinLabel.TabIndex
							=	1;
	dv_enterPinLabel.Text	=	Localizer.GetLocalizedString("Enter PIN:");

	dv_pinBox.Bounds		=	new Rectangle(276, 0, 128, 20);
	// The password character masks typed PIN text; the same character is used in all three
	// change-PIN boxes.
	dv_pinBox.PasswordChar	=	'●';
	dv_pinBox.TabIndex		=	2;
	dv_pinBox.KeyPress		+=	new KeyPressEventHandler
								(CardDialogsForm__On_key_press);
	dv_pinBox.TextChanged	+=	new EventHandler
								(CardDialogsForm__On_text_change_box);

	dz_pinBoxPanel.Controls.Add(dv_enterPinLabel);
	dz_pinBoxPanel.Controls.Add(dv_pinBox);

	dz_pinBoxPanel.ResumeLayout(false);

	dz_passwordPanel		=	new Panel();

	dv_enterOldPinLabel		=	new Label();
	dv_oldPinBox			=	new TextBox();
	dv_enterNewPinLabel		=	new Label();
	dv_newPinBox			=	new TextBox();
	dv_repeatNewPinLabel	=	new Label();
	dv_repeatNewPinBox		=	new TextBox();

	dz_passwordPanel.SuspendLayout();

	dz_passwordPanel.Size	=	new Size(468, 76);

	dv_enterOldPinLabel.Bounds
							=	new Rectangle(64, 0, 196, 20);
	dv_enterOldPinLabel.TextAlign
							=	ContentAlignment.MiddleLeft;
	dv_enterOldPinLabel.TabIndex
							=	3;
	dv_enterOldPinLabel.Text=	Localizer.GetLocalizedString("Enter current PIN:");

	dv_oldPinBox.Bounds		=	new Rectangle(276, 0, 128, 20);
	dv_oldPinBox.PasswordChar
							=	'●';
	dv_oldPinBox.TabIndex	=	4;

	dv_enterNewPinLabel.Bounds
							=	new Rectangle(64, 28, 196, 20);
	dv_enterNewPinLabel.TextAlign
							=	ContentAlignment.MiddleLeft;
	dv_enterNewPinLabel.TabIndex
							=	5;
	dv_enterNewPinLabel.Text=	Localizer.GetLocalizedString("Enter new PIN:");

	dv_newPinBox.Bounds		=	new Rectangle(276, 28, 128, 20);
	dv_newPinBox.PasswordChar
							=	'●';
	dv_newPinBox.TabIndex	=	6;

	dv_repeatNewPinLabel.Bounds
							=	new Rectangle(64, 56, 196, 20);
	dv_repeatNewPinLabel.TextAlign
							=	ContentAlignment.MiddleLeft;
	dv_repeatNewPinLabel.TabIndex
							=	7;
	dv_repeatNewPinLabel.Text=	Localizer.GetLocalizedString("Repeat new PIN:");

	dv_repeatNewPinBox.Bounds
							=	new Rectangle(276, 56, 128, 20);
	dv_repeatNewPinBox.WordWrap
							=	false;
	dv_repeatNewPinBox.PasswordChar
							=	'●';
	dv_repeatNewPinBox.TabIndex
							=	8;

	dv_oldPinBox.KeyPress	+=	new KeyPressEventHandler
								(CardDialogsForm__On_key_press);
	dv_oldPinBox.TextChanged+=	new EventHandler
								(CardDialogsForm__On_text_change_box);
	dv_newPinBox.KeyPress	+=	new KeyPressEventHandler
								(CardDialogsForm__On_key_press);
	dv_newPinBox.TextChanged+=	new EventHandler
								(CardDialogsForm__On_text_change_box);
	dv_repeatNewPinBox.KeyPress
							+=	new KeyPressEventHandler
								(CardDialogsForm__On_key_press);
	dv_repeatNewPinBox.TextChanged
							+=	new EventHandler
								(CardDialogsForm__On_text_change_box);

	dz_passwordPanel.Controls.Add(dv_enterOldPinLabel);
	dz_passwordPanel.Controls.Add(dv_oldPinBox);
	dz_passwordPanel.Controls.Add(dv_enterNewPinLabel);
	dz_passwordPanel.Controls.Add(dv_newPinBox);
	dz_passwordPanel.Controls.Add(dv_repeatNewPinLabel);
	dz_passwordPanel.Controls.Add(dv_repeatNewPinBox);

	dz_passwordPanel.ResumeLayout(false);

	dz_readerPanel			=	new Panel();
	dv_readerLabel			=	new Label();

	dz_readerPanel.SuspendLayout();

	dz_readerPanel.Size		=	new Size(468, 16);

	dv_readerLabel.ForeColor=	Color.FromArgb(0x40, 0x40, 0x40);
	dv_readerLabel.Size		=	new Size(436, 16);
	dv_readerLabel.Location	=	new Point(16, 0);
	dv_readerLabel.Anchor	=	AnchorStyles.Top | AnchorStyles.Left
								| AnchorStyles.Right;
	dv_readerLabel.TextAlign=	ContentAlignment.TopLeft;
	dv_readerLabel.UseMnemonic
							=	false;

	dz_readerPanel.Controls.Add(dv_readerLabel);

	dz_readerPanel.ResumeLayout(false);

	dz_footerPanel			=	new Panel();
	dv_okButton				=	new Button();
	dv_cancelButton			=	new Button();

	dz_footerPanel.SuspendLayout();

	dz_footerPanel.Size		=	new Size(468, 56);
	dz_footerPanel.BackColor=	Color.FromArgb(0xF0, 0xF0, 0xF0);

	dv_okButton.FlatStyle	=	FlatStyle.System;
	dv_okButton.Bounds		=	new Rectangle(244, 16, 96, 24);
	dv_okButton.Anchor		=	AnchorStyles.Top | AnchorStyles.Right;
	// Setting DialogResult on the buttons makes a click close the modal dialog with that result.
	dv_okButton.DialogResult=	DialogResult.OK;
	dv_okButton.TabIndex	=	100;
	dv_okButton.Text		=	Localizer.GetLocalizedString("OK");

	dv_cancelButton.FlatStyle
							=	FlatStyle.System;
	dv_cancelButton.Bounds	=	new Rectangle(356, 16, 96, 24);
	dv_cancelButton.Anchor	=	AnchorStyles.Top | AnchorStyles.Right;
	dv_cancelButton.DialogResult
							=	DialogResult.Cancel;
	dv_cancelButton.TabIndex=	101;
	dv_cancelButton.Text	=	Localizer.GetLocalizedString("Cancel");

	dz_footerPanel.Controls.Add(dv_okButton);
	dz_footerPanel.Controls.Add(dv_cancelButton);

	dz_footerPanel.ResumeLayout(false);

	this.ForeColor			=	SystemColors.WindowText;
	this.BackColor			=	SystemColors.Window;
	this.ClientSize			=	new Size(468, 264);
	this.Text				=	Localizer.GetLocalizedString("Smart Card");
	this.FormBorderStyle	=	FormBorderStyle.FixedDialog;
	// With no control box there is no title-bar close button, so the dialog ends only through its
	// buttons, the Enter and Escape keys set below, timeouts or card events.
	this.ControlBox			=	false;
	this.MinimizeBox		=	false;
	this.MaximizeBox		=	false;
	this.StartPosition		=	FormStartPosition.CenterScreen;
	this.ShowInTaskbar		=	true;
	this.TopMost			=	true;
	// Enter maps to OK and Escape to Cancel; Enter has no effect while OK is disabled.
	this.AcceptButton		=	dv_okButton;
	this.CancelButton		=	dv_cancelButton;
}

/// <summary>
/// Minimal control that draws one image of Icons at its top-left corner.
/// </summary>
private class				IconStrip						:	Control
{
public ImageList			Icons;

protected override void		OnPaint							(	PaintEventArgs	iArgs		)
{
	if
	(	Icons
	==	null	)
	{
		return;
	}

	// An index out of range, such as the default -1, draws nothing instead of throwing.
	if
	(	IconIndex
	<	0	)
	{
		return;
	}
	if
	(	IconIndex
	>	(  Icons.Images.Count - 1  )	)
	{
		return;
	}

	Icons.Draw(iArgs.Graphics, 0, 0, IconIndex);
}

public int					IconIndex						=	-1;
}

#endregion

#region	FUNCTIONS

private void				CardDialogsForm__Prepare_dialog_setup	(							)
{
	// Every box is cleared, so text left from an earlier dialog cannot count toward the OK check
	// or be returned.
	dv_pinBox.Text			=	null;

	dv_oldPinBox.Text		=	null;
	dv_newPinBox.Text		=	null;
	dv_repeatNewPinBox.Text	=	null;

	dn_controls.Clear();
}

private void				CardDialogsForm__Prepare_dialog_headings
																(	int				iHeadingIconIndex,
																	string			iHeading,
																	string			iSubHeading					)
{
	// A negative index hides the icon and widens both heading labels from 388 to 436 pixels,
	// starting at x=16 instead of x=64.
	if
	(	iHeadingIconIndex
	<	0	)
	{
		dz_headingIconPanel.IconIndex
							=	-1;
		dz_headingIconPanel.Visible
							=	false;

		dz_headingLabel.Bounds	=	new Rectangle(16, 0, 436, 24);
		dz_subHeadingLabel.Bounds
							=	new Rectangle(16, 32, 436, 48);
	}
	else
	{
		dz_headingIconPanel.IconIndex
							=	iHeadingIconIndex;
		dz_headingIconPanel.Visible
							=	true;

		dz_headingLabel.Bounds	=	new Rectangle(64, 0, 388, 24);
		dz_subHeadingLabel.Bounds
							=	new Rectangle(64, 32, 388, 48);
	}

	dz_headingLabel.Text	=	iHeading;
	dz_subHeadingLabel.Text	=	iSubHeading;

	dn_controls.Add(dz_headingPanel);
}

private void				CardDialogsForm__Prepare_dialog_control
																(	int				iMinLength,
																	int				iMaxLength,
																	bool			iAlphanumeric,
																	bool			iIsReadOnly					)
{
	dv_pinBox.MaxLength		=	iMaxLength;

	// dn_pinLength holds the minimum length used by CardDialogsForm__Event_IsOKButtonEnabled.
	dn_pinLength			=	iMinLength;

	dn_inputEnabled			=	iAlphanumeric;

	dv_pinBox.ReadOnly		=	iIsReadOnly;

	dn_controls.Add(dz_pinBoxPanel);
}

private void				CardDialogsForm__Prepare_dialog_control_2
																(	int				iMinLength,
																	int				iMaxLength,
																	bool			iAlphanumeric				)
{
	// All three change-PIN boxes share the same maximum length.
	dv_oldPinBox.MaxLength	=
	dv_newPinBox.MaxLength
							=
	dv_repeatNewPinBox.MaxLength
							=	iMaxLength;

	dn_pinLength			=	iMinLength;

	dn_inputEnabled			=	iAlphanumeric;

	dn_controls.Add(dz_passwordPanel);
}

private void				CardDialogsForm__Prepare_dialog_reader_or_reasons
																(	string			iReaderName					)
{
	int						vnHeight					=
							Font.Height;

	dv_readerLabel.Text		=	iReaderName;

	dv_readerLabel.Size		=	new Size(436, vnHeight);

	dz_readerPanel.Size		=	new Size(468, vnHeight);

	dn_controls.Add(dz_readerPanel);
}

private void				CardDialogsForm__Prepare_dialog_reader_or_reasons
																(	string[]		iReaderNames				)
{
	// The panel height is one font line per entry. For example, three names with a font height of
	// 13 give a 39-pixel panel.
	int						vnHeight					=
							Font.Height * iReaderNames.Length;

	StringBuilder
			vnReadersOrReasons							=
			new StringBuilder();
	for
	(	int		vnI	=	0;
		vnI
		<	iReaderNames.Length;
		vnI++
	)
	{
		vnReadersOrReasons.Append(iReaderNames[vnI]);

		// Entries are joined with newlines, with none after the last.
		if
		(	vnI
			<	(  iReaderNames.Length - 1  )
		)
		{
			vnReadersOrReasons.Append(Environment.NewLine);
		}
	}

	dv_readerLabel.Text		=	vnReadersOrReasons.ToString();

	dv_readerLabel.Size		=	new Size(436, vnHeight);

	dz_readerPanel.Size		=	new Size(468, vnHeight);

	dn_controls.Add(dz_readerPanel);
}

private void				CardDialogsForm__Prepare_dialog_ok_and_cancel
																(	bool			iIsOKAccepted,
																	bool			iHasCancelButton			)
{
	// With neither button wanted, the footer panel is left out and the window ends just below the
	// panel above it.
	if
	(	!iIsOKAccepted
	&&	!iHasCancelButton
	)
	{
		return;
	}

	dv_okButton.Visible		=	iIsOKAccepted;
	dv_okButton.Enabled		=	iIsOKAccepted;
	dv_cancelButton.Visible
							=	iHasCancelButton;
	dv_cancelButton.Enabled
							=	iHasCancelButton;

	// With both buttons, OK sits at x=244 and Cancel at x=356; with only one, both take the
	// right-hand slot, and the hidden one does not show there.
	if
	(	iIsOKAccepted
	&&	iHasCancelButton
	)
	{
		dv_okButton.Bounds	=	new Rectangle(244, 16, 96, 24);
		dv_cancelButton.Bounds
							=	new Rectangle(356, 16, 96, 24);
	}
	else
	{
		dv_okButton.Bounds	=	new Rectangle(356, 16, 96, 24);
		dv_cancelButton.Bounds
							=	new Rectangle(356, 16, 96, 24);
	}

	dn_controls.Add(dz_footerPanel);
}

private void				CardDialogsForm__Prepare_dialog_wrapup	(							)
{
	// Panels are stacked from y=16 with a 16-pixel gap after each panel except the footer. For
	// example, headings (80), PIN row (20) and footer (56) land at 16, 112 and 148, and the client
	// height becomes 204.
	int						vnTop						=
							16;
	this.SuspendLayout();

	Control.ControlCollection
			vnFormControls								=
			this.Controls;

	// The form is emptied first so panels from the previous dialog do not stay on screen.
	vnFormControls.Clear();
	for
	(	int		vnIndex		=	0;
		vnIndex
		<	dn_controls.Count;
		vnIndex++
	)
	{
		Panel	vnPanel		=
				(Panel)(dn_controls[vnIndex]);

		vnPanel.Top			=	vnTop;
		vnTop				+=	vnPanel.Height;

		if
		(	vnPanel
		!=	dz_footerPanel	)
		{
			vnTop			+=	16;
		}

		this.Controls.Add(vnPanel);
	}

	ClientSize				=	new Size(468, vnTop);

	this.ResumeLayout(false);
}

private DialogResult		CardDialogsForm__Show			(	IWin32Window	iOwner,
																DialogState		iEventType,
																int				iTimeout	)
{
	// The form serves one dialog at a time; a second request while it is showing gets Cancel at
	// once.
	if
	(	this.Visible	)
	{
		return	DialogResult.Cancel;
	}

	// The state must be set before the OK check and the timer, since both depend on it.
	dn_eventType			=	iEventType;

	CardDialogsForm__Event_IsOKButtonEnabled();

	CardDialogsForm__Event_Setup(iTimeout);

	try
	{
		return	iOwner	==	null
				?	ShowDialog()
				:	ShowDialog(iOwner);
	}
	finally
	{
		// The timer is disposed on every exit so the next dialog starts with a fresh one.
		CardDialogsForm__Dispose_timer();
	}
}

private void				CardDialogsForm__Event_IsOKButtonEnabled()
{
	bool					vnIsOKButtonEnabled
	;

	switch
	(	dn_eventType	)
	{
	case DialogState.EnterPin2:

		// For example, with a minimum length of 4, OK turns on when the fourth character is typed.
		vnIsOKButtonEnabled	=		dv_pinBox.TextLength
								>=	dn_pinLength;

		break;

	case DialogState.ChangePin2:

		vnIsOKButtonEnabled	=		dv_oldPinBox.TextLength
								>=	dn_pinLength;
		if
		(	vnIsOKButtonEnabled
		)
		{
			vnIsOKButtonEnabled
							=		dv_newPinBox.TextLength
								>=	dn_pinLength;
			if
			(	vnIsOKButtonEnabled
			)
			{
				vnIsOKButtonEnabled
							=		dv_repeatNewPinBox.TextLength
								>=	dn_pinLength;
				if
				(	vnIsOKButtonEnabled
				)
				{
					// The new and repeated PINs are compared by length only; ChangePin compares
					// their text after OK.
					vnIsOKButtonEnabled
							=		dv_newPinBox.TextLength
								==	dv_repeatNewPinBox.TextLength;
				}
				else
				{
					vnIsOKButtonEnabled
							=	false;
				}
			}
		}

		break;

	default:

		// Other states keep whatever CardDialogsForm__Prepare_dialog_ok_and_cancel set.
		vnIsOKButtonEnabled	=	dv_okButton.Enabled;
		break;
	}

	dv_okButton.Enabled		=	vnIsOKButtonEnabled;
}

private void				CardDialogsForm__Event_Setup	(	int				iTimeout					)
{
	if
	(	iTimeout
	>	0	)
	// Indeed a timeout is required.
	{
		// A new timer is created for each show and is released by CardDialogsForm__Dispose_timer.
		dn_timer			=	new Timer();
		dn_timer.Tick		+=	new EventHandler
								(CardDialogsForm__On_timer_tick);

		dn_timer.Interval	=	iTimeout;
		dn_timer.Start();
	}
}

private void				CardDialogsForm__Dispose_timer	(							)
{
	if
	(	dn_timer
	!=	null	)
	{
		dn_timer.Stop();
		dn_timer.Dispose();

		dn_timer			=	null;
	}
}

private void				CardDialogsForm__On_pin_timer_changed
																(	int				iTimeout					)
{
	// Without an armed timer, for example when PinTimeout is 0, key presses do not start one.
	if
	(	dn_timer
	!=	null	)
	{
		dn_timer.Stop();
		dn_timer.Interval	=	iTimeout;

		dn_timer.Start();
	}
}

private void				CardDialogsForm__Event_OK		(							)
{
	DialogResult			=	DialogResult.OK;
}

private void				CardDialogsForm__Event_Cancel	(							)
{
	DialogResult			=	DialogResult.Cancel;
}
#endregion

#region	DATA

/// <summary>
/// Tells the event handlers which dialog is open; it is set only by CardDialogsForm__Show.
/// </summary>
private enum				DialogState
{
Idle				=	0,
WaitingForCard		=	1,
EnterPin2			=	2,
ChangePin2			=	3,
EnterSecurePin		=	4,
CardRemoved			=	5
}

/// <summary>
/// Poll interval in milliseconds for the PIN-pad key getter.
/// </summary>
private const int			EnterSecurePinAdapterTimeout
							=	25;

private int					dn_insertTimeout;
private int					dn_pinTimeout;
private int					dn_pinDigitTimeout;
private int					dn_notificationTimeout;

private Panel				dz_headingPanel;

private IconStrip			dz_headingIconPanel;

private Label				dz_headingLabel;
private Label				dz_subHeadingLabel;

private Panel				dz_pinBoxPanel;

private Label				dv_enterPinLabel;
private TextBox				dv_pinBox;

private Panel				dz_passwordPanel;

private Label				dv_enterOldPinLabel;
private TextBox				dv_oldPinBox;
private Label				dv_enterNewPinLabel;
private TextBox				dv_newPinBox;
private Label				dv_repeatNewPinLabel;
private TextBox				dv_repeatNewPinBox;

private Panel				dz_readerPanel;

private Label				dv_readerLabel;

private Panel				dz_footerPanel;

private Button				dv_okButton;
private Button				dv_cancelButton;

/// <summary>
/// Panels for the next dialog, in top-to-bottom order; filled by the Prepare steps and read by the
/// wrapup step.
/// </summary>
private ArrayList			dn_controls						=
							new ArrayList();

private Icon				dn_headingIconDefault;
private Icon				dn_headingIconUser;

/// <summary>
/// True when the PIN may be alphanumeric, which turns off the key filter in
/// CardDialogsForm__On_key_press.
/// </summary>
private bool				dn_inputEnabled;
/// <summary>
/// When true, the PIN-pad dialog waits for an explicit OK key even after MaxLength digits.
/// </summary>
private bool				dn_mustConfirm;
/// <summary>
/// Minimum PIN length required before OK is enabled.
/// </summary>
private int					dn_pinLength;

private CardGetKeyPressedEventHandler
							dn_getKeyPressed;

private DialogState			dn_eventType;

private Timer				dn_timer;

/// <summary>
/// Characters allowed in a non-alphanumeric PIN, read from the resource strings.
/// </summary>
private static readonly string
							GoodReaderPINCharacters			=
							ResourceStrings.zo(26532);

/// <summary>
/// Namespace prefix of the embedded icon resource names.
/// </summary>
private const string		IconFiles						=
							"Galvira.SmartCard";
#endregion

}

#endregion

}
