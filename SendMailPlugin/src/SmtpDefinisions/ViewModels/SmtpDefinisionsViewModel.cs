/*
 * Edits and tests the settings for sending mail over SMTP, using either password login or Google
 * OAuth2, and produces a record holding them. The constructor wires the reactive properties: field
 * validation feeds SmtpHasErrors and VariableHasErrors, which combine with the selected auth type
 * and CanTestExecuting into HasErrors. HasErrors together with TestResult decides whether OK is
 * enabled, while HasErrors alone gates the connection test. OnDialogOpened loads an existing
 * record into the properties, and Apply, the test and the deauthorize command each build a record
 * from them through SetRecordValue. While Google OAuth is selected, a FileSystemWatcher keeps the
 * deauthorize button in step with the token folder, and OnDialogClosed releases that watcher and
 * every subscription.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using MailKit.Net.Smtp;
using MailKit.Security;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.ViewModels;
using WelveMex.Validator;
using WelveMex.Validator.Numerics;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.Services.Dialogs;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using SendMailPlugin.Commons;
using SendMailPlugin.SmtpDefinisions.Providers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Logging;
using WelveMex.Wpf.Framework;
using WelveMex.Common;
using Unity;

namespace SendMailPlugin.SmtpDefinisions.ViewModels
{
	/// <summary>
	/// Apply returns a record built from the current inputs, with the record loaded in
	/// OnDialogOpened as its base.
	/// </summary>
	public class SmtpDefinisionsViewModel : EditDialogBaseViewModel<SmtpDefinisionsPluginRecord>
	{
		#region メンバー変数

		/// <summary>
		/// Collects the properties and subscriptions registered with AddTo; OnDialogClosed disposes
		/// it, and TestEvent checks IsDisposed so it does not touch the UI after the dialog has
		/// closed.
		/// </summary>
		protected CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();
		#endregion

		#region プロパティ
		[Dependency]
		public IDialogService DialogService { get; set; }

		/// <summary>
		/// Holds the record whose MailSender a connection test is using, so OnCancel can cancel
		/// that test; TestEvent clears it in its finally block.
		/// </summary>
		public SmtpDefinisionsPluginRecord TestRecord { get; set; }

		/// <summary>
		/// ファイルシステム更新検知用
		/// </summary>
		private FileSystemWatcher Watcher { get; set; }

		/// <summary>
		/// ログイン方式
		/// </summary>
		public Dictionary<string, SmtpAuthTypes> SmtpAuthTypeList { get; } = Enum.GetValues(typeof(SmtpAuthTypes)).OfType<SmtpAuthTypes>().ToDictionary(x => OsAttribute.GetEnumValueAttribute<StringAttribute>(x, true)?.Value, x => x);

		/// <summary>
		/// 選択されているログイン方式
		/// </summary>
		public ReactivePropertySlim<SmtpAuthTypes> SelectedAuthType { get; }

		/// <summary>
		/// 文字列変数格納の有効無効
		/// </summary>
		public ReactivePropertySlim<bool> EnableVariable { get; }

		/// <summary>
		/// 格納先文字列変数
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力"), VariableNameValidator()]
		public ReactiveProperty<string> VariableName { get; }

		/// <summary>
		/// 送信元メールアドレス(from)
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力"), RegexValidator("^.+@.+(\\..+)?$", ErrorMessage = "入力形式に誤りがあります。")]
		public ReactiveProperty<string> SmtpMailaddress { get; }

		/// <summary>
		/// SMTPサーバアドレス
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力")]
		public ReactiveProperty<string> SmtpHost { get; }

		/// <summary>
		/// The port as an int, which the record reads and writes; SmtpPort is a two-way string view
		/// of it for the text box, and text that does not parse, such as "abc", stores 0.
		/// </summary>
		public ReactivePropertySlim<int> RecSmtpPort { get; }

		/// <summary>
		/// SMTPポート
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力"), IntegerRangeValidator(0, 65535, ErrorMessage = "数値に誤りがあります。")]
		public ReactiveProperty<string> SmtpPort { get; }

		/// <summary>
		/// SMTPアカウント
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力")]
		public ReactiveProperty<string> SmtpUser { get; }

		/// <summary>
		/// SMTPパスワード
		/// </summary>
		[RequiredValidator(ErrorMessage = "必須入力")]
		public ReactiveProperty<string> SmtpPassword { get; }

		/// <summary>
		/// The order matters: the first entry, Auto, becomes the default at construction.
		/// </summary>
		public Dictionary<string, SecureSocketOptions> SecureSocketTypes { get; } = new Dictionary<string, SecureSocketOptions>()
		{
			{ "自動", SecureSocketOptions.Auto},
			{ "STARTTLS", SecureSocketOptions.StartTls},
			{ "可能ならSTARTTLS", SecureSocketOptions.StartTlsWhenAvailable},
			{ "SSL/TLS", SecureSocketOptions.SslOnConnect},
			{ "なし", SecureSocketOptions.None},
		};

		/// <summary>
		/// SMTP暗号化方式
		/// </summary>
		public ReactivePropertySlim<SecureSocketOptions> SelectedSecureSocketType { get; }

		/// <summary>
		/// SMTP情報エラーチェック
		/// </summary>
		public ReadOnlyReactivePropertySlim<bool> SmtpHasErrors { get; }

		/// <summary>
		/// 変数指定エラーチェック
		/// </summary>
		public ReadOnlyReactivePropertySlim<bool> VariableHasErrors { get; }

		/// <summary>
		/// テスト可能
		/// </summary>
		public ReactivePropertySlim<bool> CanTestExecuting { get; }


		/// <summary>
		/// 接続テスト結果
		/// true:接続確認 false:接続失敗
		/// </summary>
		public ReactivePropertySlim<bool> TestResult { get; }

		/// <summary>
		/// 接続テストコマンド
		/// </summary>
		public AsyncReactiveCommand TestCommand { get; }

		//認証解除ボタンコマンド
		public ReactiveCommand DeAuthGoogleCommand { get; }

		//認証解除ボタン有効無効判定
		public ReactivePropertySlim<bool> EnableDeAuthGoogle { get; }

		/// <summary>
		/// エラーチェック
		/// </summary>
		private ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

		/// <summary>
		/// Google OAuth2認証説明文コマンド
		/// </summary>
		public ReactiveCommand GoogleOAuth2MessageCommand { get; }

		/// <summary>
		/// クリッカーエースプライバシーポリシーリンクコマンド
		/// </summary>
		public ReactiveCommand ShowPrivacyPolicyCommand { get; }
		#endregion

		#region コンストラクタ
		public SmtpDefinisionsViewModel()
		{
			HelpUrl = CAPluginUtils.ClickerAceUrl + "help/SmtpDefinisionsPlugin";

			#region プロパティ接続

			// The default is the first enum member; two members sharing a label would make
			// ToDictionary throw while the view model is being created.
			SelectedAuthType = (new ReactivePropertySlim<SmtpAuthTypes>(SmtpAuthTypeList.Select(x => x.Value).FirstOrDefault())).AddTo(ReactiveDisposer);

			EnableVariable = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);

			VariableName = new ReactiveProperty<string>("既定のメールサーバ").SetValidateAttribute(() => VariableName).AddTo(ReactiveDisposer);


			SmtpMailaddress = new ReactiveProperty<string>().SetValidateAttribute(() => SmtpMailaddress).AddTo(ReactiveDisposer);

			SmtpHost = new ReactiveProperty<string>().SetValidateAttribute(() => SmtpHost).AddTo(ReactiveDisposer);

			RecSmtpPort = new ReactivePropertySlim<int>(25).AddTo(ReactiveDisposer);

			// The validators run on the text, so "abc" is still reported as an error even though
			// RecSmtpPort silently becomes 0.
			SmtpPort = RecSmtpPort.ToReactivePropertyAsSynchronized(v => v.Value, v => v.ToString(), v => int.TryParse(v, out var i) ? i : 0).SetValidateAttribute(() => SmtpPort).AddTo(ReactiveDisposer);

			SmtpUser = new ReactiveProperty<string>().SetValidateAttribute(() => SmtpUser).AddTo(ReactiveDisposer);

			SmtpPassword = new ReactiveProperty<string>().SetValidateAttribute(() => SmtpPassword).AddTo(ReactiveDisposer);

			SelectedSecureSocketType = new ReactivePropertySlim<SecureSocketOptions>(SecureSocketTypes.First().Value).AddTo(ReactiveDisposer);

			// Typing an address ending in @gmail.com fills in the connection fields; see
			// SetSmtpMailaddressEvent.
			SmtpMailaddress.Subscribe(SetSmtpMailaddressEvent).AddTo(ReactiveDisposer);

			// CombineLatestValuesAreAllFalse yields true when none of the five fields has an
			// error, and Inverse turns that into "some field has an error".
			SmtpHasErrors = new[] { SmtpMailaddress.ObserveHasErrors, SmtpHost.ObserveHasErrors, SmtpPort.ObserveHasErrors, SmtpUser.ObserveHasErrors, SmtpPassword.ObserveHasErrors }.CombineLatestValuesAreAllFalse().Inverse().ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

			// True only when storing to a variable is enabled and the name is invalid; turning the
			// variable off clears this error whatever the name holds.
			VariableHasErrors = new[] { EnableVariable, VariableName.ObserveHasErrors }.CombineLatestValuesAreAllTrue().ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

			// Passed to ToAsyncReactiveCommand as its shared can-execute flag, so it is false
			// while a test runs; HasErrors then reports true, which also disables OK until the
			// test ends.
			CanTestExecuting = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);

			TestResult = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposer);

			// This only sets the starting state; afterwards the watcher keeps it current.
			EnableDeAuthGoogle = new ReactivePropertySlim<bool>(Directory.Exists(GoogleOAuthSendMail.AuthFolderPath)).AddTo(ReactiveDisposer);


			// ReactivePropertySlim emits its current value when subscribed, so the watcher starts
			// at once if the initial type is OAuthGoogle.
			SelectedAuthType.Subscribe(AuthTypeSelectionChangedEvent);

			PluginRecord = (new ReactivePropertySlim<SmtpDefinisionsPluginRecord>(null)).AddTo(ReactiveDisposer);

			// Traced in order: while a test runs, or when the variable has an error, the result is
			// true. Otherwise OAuth selections give false, because the SMTP fields are ignored,
			// and Password gives SmtpHasErrors; for example, Password with an empty host gives
			// true.
			HasErrors = new[] {

				SelectedAuthType.ToUnit(),
				SmtpHasErrors.ToUnit(),
				CanTestExecuting.ToUnit(),
				VariableHasErrors.ToUnit()
			}.CombineLatest(_ =>

				CanTestExecuting.Value ?
					!VariableHasErrors.Value ?
						SelectedAuthType.Value != SmtpAuthTypes.Password ?
							false : SmtpHasErrors.Value
					: true
				: true

			)
			.ToReadOnlyReactivePropertySlim()
			.AddTo(ReactiveDisposer);

			// OK needs both no errors and a TestResult of true.
			new[] { HasErrors.Inverse(), TestResult }.CombineLatestValuesAreAllTrue().Subscribe(b => CanExecuteOk = b).AddTo(ReactiveDisposer);

			// A Password selection lets OK be used without a test, while any other type leaves OK
			// disabled until a connection test succeeds.
			SelectedAuthType.Subscribe(t =>
			{
				if(t == SmtpAuthTypes.Password)
				{
					TestResult.Value = true;
				}
				else
				{
					TestResult.Value = false;
				}
			}).AddTo(ReactiveDisposer);

			// The test can run only when HasErrors is false, and CanTestExecuting blocks a second
			// run while one is in progress.
			TestCommand = HasErrors.Inverse().ToAsyncReactiveCommand(CanTestExecuting).WithSubscribe(TestEvent).AddTo(ReactiveDisposer);

			#endregion

			DeAuthGoogleCommand = new ReactiveCommand().WithSubscribe(DeAuthGoogleEvent).AddTo(ReactiveDisposer);

			GoogleOAuth2MessageCommand = new ReactiveCommand().WithSubscribe(GoogleOAuth2MessageEvent).AddTo(ReactiveDisposer);

			ShowPrivacyPolicyCommand = new ReactiveCommand().WithSubscribe(ShowPrivacyPolicyEvent).AddTo(ReactiveDisposer);
		}
		#endregion

		#region ダイアログ開閉フック

		/// <summary>
		/// ダイアログが開かれる時の処理
		/// </summary>
		/// <param name="parameters"></param>
		public override void OnDialogOpened(IDialogParameters parameters)
		{
			base.OnDialogOpened(parameters);
			// EnableVariable changes only when the key is present and holds a bool; otherwise it
			// keeps its default of true.
			if(parameters != null)
			{
				if(parameters.ContainsKey("EnableVariable"))
				{
					if(parameters.TryGetValue<bool>("EnableVariable", out var isEnabled))
					{
						EnableVariable.Value = isEnabled;
					}
				}
			}
			// Editing requires Value; without it an ArgumentNullException is thrown.
			if(IsNew == false)
			{
				if(Value == null)
				{
					throw new ArgumentNullException();
				}

				// Setting the type first fires its subscriptions: it starts or stops the watcher
				// and resets TestResult, so an existing OAuth record must pass a new test before
				// OK is enabled.
				SelectedAuthType.Value = Value.AuthType;

				// A null SmtpSettings gives a null name, which RequiredValidator flags whenever
				// the variable is enabled.
				VariableName.Value = Value.SmtpSettings?.Name;

				PluginRecord.Value = Value;

				// Only password records carry SMTP fields; for OAuth records the fields keep their
				// defaults.
				if(SelectedAuthType.Value == SmtpAuthTypes.Password)
				{
					// Must come first: for a gmail address, the subscription overwrites host,
					// port, user and TLS, and the lines that follow restore the stored values.
					SmtpMailaddress.Value = Value.SmtpMailaddress;
					SmtpHost.Value = Value.SmtpHost;
					// Set through RecSmtpPort so that the SmtpPort text follows it.
					RecSmtpPort.Value = Value.SmtpPort;
					SmtpUser.Value = Value.SmtpUser;
					SmtpPassword.Value = Value.SmtpPassword;
					SelectedSecureSocketType.Value = Value.SmtpSecureSocketOptions;
				}
			}
			else
			{
				// Gives Apply a base record to clone for a new entry.
				PluginRecord.Value = new SmtpDefinisionsPluginRecord();
			}

			// Passing null signals that every property changed, so all bindings refresh.
			RaisePropertyChanged(null);
		}

		/// <summary>
		/// ダイアログを閉じる時の処理
		/// </summary>
		public override void OnDialogClosed()
		{
			base.OnDialogClosed();
			DisposeWatcher();
			ReactiveDisposer?.Dispose();
		}

		protected override void OnCancel()
		{
			base.OnCancel();
			// TestRecord is null when no test is running, and the null-conditional then skips the
			// call.
			TestRecord?.MailSender.Cancel();
		}

		#endregion

		#region イベント
		/// <summary>
		/// 認証方法が変更された際の処理
		/// </summary>
		/// <param name="type"></param>
		private void AuthTypeSelectionChangedEvent(SmtpAuthTypes type)
		{
			//ファイル作成・削除を監視しボタンの有効無効を制御する

			if(Watcher != null)
			{
				// Only one watcher exists at a time; switching away from OAuth leaves none.
				DisposeWatcher();
			}
			//GoogleOAuth2認証
			if(type == SmtpAuthTypes.OAuthGoogle)
			{
				if(Directory.Exists(CAPluginUtils.PluginData) == false)
				{
					Directory.CreateDirectory(CAPluginUtils.PluginData);
				}

				// The watcher observes the parent folder so that it sees the token folder itself
				// being created or deleted.
				Watcher = new FileSystemWatcher()
				{
					Path = Directory.GetParent(GoogleOAuthSendMail.AuthFolderPath).FullName,
					EnableRaisingEvents = true
				};

				Watcher.Created += WatcherChangedEvent;
				Watcher.Deleted += WatcherChangedEvent;
			}
		}

		/// <summary>
		/// 指定フォルダに作成、削除された際にアクセストークンフォルダを再チェック
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void WatcherChangedEvent(object sender, FileSystemEventArgs e)
		{
			// Rather than inspecting the event, it checks the token folder again, so any create or
			// delete in the parent refreshes the button.
			EnableDeAuthGoogle.Value = Directory.Exists(GoogleOAuthSendMail.AuthFolderPath);
		}

		/// <summary>
		/// SMTPテスト
		/// </summary>
		/// <returns></returns>
		private async Task TestEvent()
		{
			try
			{
				// Assigning TestRecord inside the await exposes the sender to OnCancel while the
				// test is in flight; the record is built fresh from the inputs.
				var isConnected = await(TestRecord = SetRecordValue()).MailSender.ConnectionTest();
				// Skips the UI update if the dialog closed during the await; the return also skips
				// the fallback at the end of the method.
				if(!ReactiveDisposer.IsDisposed)
				{
					TestResult.Value = isConnected;

					DialogService.ShowMessageDialog(isConnected ? "接続が確認出来ました。" : "接続に失敗しました。", "接続テスト");
				}
				return;
			}
			catch(Exception e)
			{
				// After an exception, execution falls through to set TestResult to false, which
				// disables OK even for Password until the auth type changes or a later test
				// succeeds.
				OsLogger.Warn(e);
				DialogService.ShowMessageDialog(e.Message, "接続テスト");
			}
			finally
			{
				TestRecord = null;
			}
			TestResult.Value = false;
		}

		/// <summary>
		/// 認証解除ボタン押下時
		/// </summary>
		private void DeAuthGoogleEvent()
		{
			// Builds a throwaway record only to reach its MailSender; the outcome is just shown to
			// the user.
			var isSuccess = (TestRecord = SetRecordValue()).MailSender.Deauthorize();
			DialogService.ShowMessageDialog(isSuccess ? "認証が解除されました。" : "認証の解除に失敗しました。", "認証解除 - ClickerAce");
		}

		/// <summary>
		/// GoogleOAuth2認証説明文表示
		/// </summary>
		private void GoogleOAuth2MessageEvent()
		{
			StringBuilder message = new StringBuilder();

			message.AppendLine("Google OAuth2 認証について");
			message.AppendLine();
			message.AppendLine("Google OAuth2認証を利用しメール送信を行うには、お持ちのGmailアカウントでClickerAceからのメール送信を許可していただく必要がございます。");
			message.AppendLine("[Sign in with Google]ボタンを押下しますとブラウザが開き利用許諾画面が表示されますので、内容をよくご確認いただき許可いただけますようお願いいたします。");
			message.AppendLine();
			message.AppendLine("利用者様のGoogleログイン情報や個人情報はClickerAceアプリで保持することはなく、GoogleよりClickerAceへ発行されます「アクセストークン」のみを保持します。");
			message.AppendLine("また「アクセストークン」は下記いずれかの理由で失効する場合がございます。(2023年1月時点)");
			message.AppendLine("・利用者様でClickerAceへのアクセス権を取り消しを行った");
			message.AppendLine("・「アクセストークン」が6ヵ月の間使用されていない");
			message.AppendLine("・利用者様で付与できる「アクセストークン」の最大数を超えた");
			message.AppendLine("・セッション管理ポリシーが有効なGoogle Cloud Platform組織に所属している");
			message.AppendLine();
			message.AppendLine("「アクセストークン」が失効した場合には「メール送信」機能の実行時に再度利用許諾が求められる場合がございます。");
			message.AppendLine("利用を継続される場合は再度ClickerAceへの許可を行ってください。");

			// The dialog title comes from the OAuthGoogle enum label.
			DialogService.ShowMessageDialog(
				message.ToString(),
				OsAttribute.GetEnumValueAttribute<StringAttribute>(SmtpAuthTypes.OAuthGoogle, true).Value + " - ClickerAce"
				);
		}

		/// <summary>
		/// クリッカーエースプライバシーポリシーURL
		/// </summary>
		public static string ClickerAceAppPolicyUrl => "https://www.product.example/app_policy";

		/// <summary>
		/// クリッカーエースプライバシーポリシーリンクコマンド
		/// </summary>
		private void ShowPrivacyPolicyEvent()
		{
			try
			{
				// Any failure to open the link is only logged.
				Process.Start(ClickerAceAppPolicyUrl);
			}
			catch(Exception e)
			{
				OsLogger.Warn(e);
			}
		}
		#endregion

		#region オーバーライド

		/// <summary>
		/// SmtpプラグインレコードをVMに登録した際にhtmlを表示するのに必要なプロパティ
		/// </summary>
		public ReactivePropertySlim<SmtpDefinisionsPluginRecord> PluginRecord { get; }

		protected override SmtpDefinisionsPluginRecord Apply()
		{
			// The loaded record is passed in so that fields the dialog does not edit carry over
			// into the result.
			return SetRecordValue(PluginRecord.Value);
		}
		/// <summary>
		/// Spmtpプラグインレコードを生成
		/// 編集ダイアログ用
		/// </summary>
		/// <param name="rec"></param>
		/// <returns></returns>
		private SmtpDefinisionsPluginRecord SetRecordValue(SmtpDefinisionsPluginRecord rec = null)
		{
			// With no base, such as during a test or deauthorization, a new record is used;
			// otherwise the clone is what gets modified.
			if(rec == null)
			{
				//テスト用
				rec = new SmtpDefinisionsPluginRecord();
			}
			else
			{
				rec = (SmtpDefinisionsPluginRecord)rec.Clone();
			}

			rec.AuthType = SelectedAuthType.Value;

			// When the variable is disabled, SmtpSettings keeps whatever the base record held.
			if(EnableVariable.Value)
			{
				//変数名
				rec.SmtpSettings = new VariableParameter(VariableName.Value, typeof(SmtpDefinisionsPluginRecord));
			}
			// For OAuth types, the SMTP fields are left as they are in the base record.
			if(SelectedAuthType.Value == SmtpAuthTypes.Password)
			{
				rec.SmtpMailaddress = SmtpMailaddress.Value;
				rec.SmtpHost = SmtpHost.Value;
				rec.SmtpPort = RecSmtpPort.Value;
				rec.SmtpUser = SmtpUser.Value;
				rec.SmtpPassword = SmtpPassword.Value;
				rec.SmtpSecureSocketOptions = SelectedSecureSocketType.Value;
			}

			return rec;
		}

		#endregion

		private void DisposeWatcher()
		{
			// Does nothing when there is no watcher; otherwise it detaches the handlers and stops
			// events before Dispose, and nulls the field so later calls do nothing.
			if(Watcher != null)
			{
				Watcher.Deleted -= WatcherChangedEvent;
				Watcher.Created -= WatcherChangedEvent;
				Watcher.EnableRaisingEvents = false;
				Watcher.Dispose();
				Watcher = null;
			}
		}

		private void SetSmtpMailaddressEvent(string mailaddress)
		{
			// An empty address leaves the other fields as they are.
			if(string.IsNullOrEmpty(mailaddress))
			{
				return;
			}

			//Gmail.comの場合入力値アシストで接続情報を入力
			if(mailaddress.EndsWith("@gmail.com"))
			{
				SmtpHost.Value = "smtp.gmail.com";
				RecSmtpPort.Value = 465;
				SmtpUser.Value = mailaddress;
				SelectedSecureSocketType.Value = SecureSocketOptions.SslOnConnect;
			}
		}
	}
}
