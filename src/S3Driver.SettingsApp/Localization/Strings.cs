/*
 * Maps string keys to user-interface text in either Japanese or English, picking the language from
 * the process-wide Current setting each time a string is requested. Get looks the key up in the
 * static Table and returns the Ja or En half of the pair. Format wraps Get and fills `{n}`
 * placeholders through string.Format. Callers set Current once, then read text through Get or
 * Format. Text returned earlier keeps its old language when Current changes later.
 */
using System.Collections.Generic;

namespace S3Driver.SettingsApp.Localization;

/// <summary>
/// Both language columns hold every string, so a language switch needs no reload; only Current
/// decides which column is read. To add text, add one entry with both columns; no other
/// registration step is needed. Entries that take arguments are meant for Format, and the `{n}`
/// indexes must agree in both columns. For example, a Japanese value using {1} while the English
/// one uses only {0} would make a one-argument Format call throw FormatException only when Japanese
/// is selected.
/// </summary>
public static class Strings
{
    /// <summary>
    /// This is a static, process-wide setting with a Japanese default, so code that never assigns
    /// it gets Japanese text. Get reads it on every call, and nothing here guards it against
    /// concurrent writes. Setting it to English switches all later lookups at once, but strings
    /// already fetched and shown stay in the language that was current when they were fetched. No
    /// change event is raised, so anything already on screen has to be fetched again to pick up the
    /// new language.
    /// </summary>
    public static UiLanguage Current { get; set; } = UiLanguage.Japanese;

    /// <summary>
    /// The lookup is a single Dictionary probe followed by a choice of column, so the cost does not
    /// depend on how many entries the table holds. Keys compare by the default string comparer,
    /// which is ordinal and case-sensitive. "ButtonOk" resolves, while "buttonok" or "ButtonOK"
    /// falls through to the missing-key path. A null key is not handled here, and
    /// Dictionary.TryGetValue throws ArgumentNullException for it.
    /// </summary>
    public static string Get(string key)
    {
        // TryGetValue both tests for the key and fetches the (Ja, En) pair, so the table is
        // searched only once per call instead of a ContainsKey check followed by an indexer read.
        if (!Table.TryGetValue(key, out var value))
        {
            // An unknown key is returned as the text itself, so a mistyped or missing key shows up
            // as the raw key name on screen instead of throwing. Through Format, such a key
            // normally passes through string.Format unchanged, because keys contain no braces. For
            // example, Get("NoSuchKey") returns "NoSuchKey" in either language.
            return key;
        }
        // Only English selects the En column; Japanese and any other UiLanguage value fall back to
        // the Ja column. For example, with Current set to English, Get("ButtonCancel") returns
        // "Cancel", and with the default it returns the Japanese value. With English selected,
        // Format("LicenseStatusTrial", 5) becomes "License status: Trial (5 days remaining)".
        return Current == UiLanguage.English ? value.En : value.Ja;
    }

    /// <summary>Get()で取得した文言に対してstring.Formatを適用する糖衣構文(プレースホルダ付きの文言用)。</summary>
    public static string Format(string key, params object[] args) => string.Format(Get(key), args);

    /// <summary>
    /// Each value is a named tuple whose first element is the Japanese text and whose second is the
    /// English text; Get reads them by the names Ja and En. The initializer uses indexer assignment
    /// rather than Add, so a key listed twice does not throw at startup: the later entry silently
    /// replaces the earlier one. Values may hold `\n` line breaks and composite-format items. For
    /// example, CacheStatsSummary uses {2:F0}, which prints a 87.4 hit rate as "87". Static field
    /// initializers run before the class is first used, so the table is complete before any Get
    /// call can reach it.
    /// </summary>
    private static readonly Dictionary<string, (string Ja, string En)> Table = new()
    {
        // 共通
        ["AppTitle"] = ("RenviNor. S3 DriveBridge", "RenviNor. S3 DriveBridge"),
        ["MsgBoxTitle"] = ("S3 DriveBridge", "S3 DriveBridge"),
        ["ButtonOk"] = ("OK", "OK"),
        ["ButtonCancel"] = ("キャンセル", "Cancel"),
        ["ButtonClose"] = ("閉じる", "Close"),

        // メインウィンドウ
        ["MainWindowTitle"] = ("RenviNor. S3 DriveBridge - 設定", "RenviNor. S3 DriveBridge - Settings"),
        ["MenuFile"] = ("ファイル(_F)", "File(_F)"),
        ["MenuNewDrive"] = ("新規ドライブ(_N)", "New Drive(_N)"),
        ["MenuExit"] = ("終了(_X)", "Exit(_X)"),
        ["MenuSettings"] = ("設定(_S)", "Settings(_S)"),
        ["MenuLoggingSettings"] = ("ログ設定(_L)", "Log Settings(_L)"),
        ["MenuLicense"] = ("ライセンス(_C)", "License(_C)"),
        ["MenuUiLanguage"] = ("表示言語(_G)", "Language(_G)"),
        ["MenuTools"] = ("ツール(_T)", "Tools(_T)"),
        ["MenuGenerateFileLink"] = ("ファイル共有リンクを生成(_G)", "Generate File Share Link(_G)"),
        ["MenuShareLinkManager"] = ("共有リンクの管理(_S)", "Manage Share Links(_S)"),
        ["MenuUsage"] = ("使用状況とコスト目安(_U)", "Usage and Cost Estimate(_U)"),
        ["MenuVersionHistory"] = ("バージョン履歴(_V)", "Version History(_V)"),
        ["MenuHelp"] = ("ヘルプ(_H)", "Help(_H)"),
        ["MenuAbout"] = ("バージョン情報(_A)", "About(_A)"),
        ["ToolbarNew"] = ("新規", "New"),
        ["ToolbarEdit"] = ("編集", "Edit"),
        ["ToolbarDelete"] = ("削除", "Delete"),
        ["ToolbarMount"] = ("マウント", "Mount"),
        ["ToolbarUnmount"] = ("アンマウント", "Unmount"),
        ["ColumnDisplayName"] = ("表示名", "Display Name"),
        ["ColumnDrive"] = ("ドライブ", "Drive"),
        ["ColumnBucket"] = ("バケット", "Bucket"),
        ["ColumnMode"] = ("モード", "Mode"),
        ["ColumnStatus"] = ("状態", "Status"),
        ["LicenseStatusChecking"] = ("ライセンス状態: 確認中", "License status: checking"),
        ["LicenseStatusActive"] = ("ライセンス状態: 有効", "License status: Active"),
        ["LicenseStatusTrial"] = ("ライセンス状態: 試用期間中(残り{0}日)", "License status: Trial ({0} days remaining)"),
        ["LicenseStatusExpired"] = ("ライセンス状態: 試用期間が終了しました", "License status: Trial expired"),
        ["LicenseStatusUnknown"] = ("ライセンス状態: 不明", "License status: Unknown"),
        ["NewDriveDefaultName"] = ("新しいドライブ", "New Drive"),
        ["SelectDriveToEdit"] = ("編集するドライブを選択してください。", "Please select a drive to edit."),
        ["CannotEditMounted"] = ("マウント中のドライブは編集できません。先にアンマウントしてください。", "Cannot edit a mounted drive. Please unmount it first."),
        ["SelectDriveToDelete"] = ("削除するドライブを選択してください。", "Please select a drive to delete."),
        ["CannotDeleteMounted"] = ("マウント中のドライブは削除できません。先にアンマウントしてください。", "Cannot delete a mounted drive. Please unmount it first."),
        ["ConfirmDeleteDrive"] = ("「{0}」を削除しますか?", "Delete \"{0}\"?"),
        ["MountFailed"] = ("マウントに失敗しました: {0}", "Failed to mount: {0}"),

        // ドライブ設定ウィンドウ
        ["DriveEditTitle"] = ("ドライブ設定", "Drive Settings"),
        ["TabBasic"] = ("基本設定", "Basic Settings"),
        ["TabAdvanced"] = ("S3上級設定", "S3 Advanced Settings"),
        ["TabProxyBandwidth"] = ("プロキシ / 帯域制限", "Proxy / Bandwidth"),
        ["LabelDisplayName"] = ("表示名", "Display Name"),
        ["LabelDriveLetter"] = ("ドライブレター (1文字)", "Drive Letter (1 character)"),
        ["LabelEndpointUrl"] = ("エンドポイントURL", "Endpoint URL"),
        ["LabelBucketName"] = ("バケット名", "Bucket Name"),
        ["LabelAccessKey"] = ("アクセスキー", "Access Key"),
        ["LabelSecretKey"] = ("シークレットキー", "Secret Key"),
        ["LabelRegion"] = ("リージョン (任意)", "Region (optional)"),
        ["LabelSignatureVersion"] = ("署名バージョン", "Signature Version"),
        ["CheckUseTls"] = ("TLSで通信を暗号化する", "Encrypt communication with TLS"),
        ["CheckReadOnly"] = ("読み取り専用としてマウントする", "Mount as read-only"),
        ["CheckFixedDisk"] = ("固定ディスクとして表示する", "Show as fixed disk"),
        ["CheckMountOnStartup"] = ("PC起動時に自動マウントする", "Mount automatically at PC startup"),
        ["LabelStorageClass"] = ("ストレージクラス", "Storage Class"),
        ["LabelServerSideEncryption"] = ("サーバー側暗号化", "Server-Side Encryption"),
        ["LabelKmsKeyId"] = ("KMSキーID", "KMS Key ID"),
        ["LabelCustomerKey"] = ("SSE-Cキー (Base64, 256bit)", "SSE-C Key (Base64, 256-bit)"),
        ["CheckTransferAcceleration"] = ("Transfer Accelerationを使用する", "Use Transfer Acceleration"),
        ["CheckMd5Check"] = ("MD5によるファイル整合性チェックを行う", "Verify file integrity with MD5"),
        ["CheckSameRegionEc2"] = ("EC2から同一リージョンのS3に接続", "Connecting from EC2 to same-region S3"),
        ["SameRegionEc2Explanation"] = (
            "有効にすると、「使用状況とコスト目安」でこのドライブの転送コストを$0として計算します(AWSは同一リージョンのEC2⇔S3間のデータ転送を課金しません)。リクエスト回数の料金(PUT/GET/LIST/DELETE)は通信の場所に関係なく発生するため、対象外です。",
            "When enabled, the Usage/Cost window treats this drive's transfer cost as $0 (AWS does not bill data transfer between an EC2 instance and an S3 bucket in the same region). Request pricing (PUT/GET/LIST/DELETE) still applies regardless of network locality."
        ),
        ["LabelMaxUploads"] = ("最大同時アップロード数", "Max Concurrent Uploads"),
        ["LabelMaxDownloads"] = ("最大同時ダウンロード数", "Max Concurrent Downloads"),
        ["CheckMultipart"] = ("マルチパート転送を使用する(通信中断時に再開可能)", "Use multipart transfer (resumable after an interruption)"),
        ["MultipartExplanation"] = (
            "しきい値を超えるファイルは分割して転送し、通信が中断しても完了済みの部分から再開できます。アプリを再起動した場合は最初から再送されます。",
            "Files larger than the threshold are uploaded in parts, so an interrupted transfer resumes from the parts that already completed. Restarting the app discards that progress and re-sends the file."
        ),
        ["LabelMultipartThreshold"] = ("分割転送のしきい値 (MB)", "Multipart Threshold (MB)"),
        ["MultipartThresholdHint"] = (
            "回線速度に応じて調整してください(低速回線: 10MB程度 / 高速回線: 200MB程度を推奨)。設定範囲は5〜300MBです。",
            "Tune this to your link speed (around 10MB for slow links, around 200MB for fast ones). Allowed range is 5-300MB."
        ),
        ["MultipartThresholdOutOfRange"] = ("分割転送のしきい値は{0}〜{1}MBの範囲で入力してください。", "The multipart threshold must be between {0} and {1} MB."),
        ["UnmountWhileUploading"] = (
            "アップロード中のファイルが{0}件あります。\n\nいまアンマウントすると転送は破棄され、次回は最初からやり直しになります。完了までしばらくお待ちいただくことを推奨します。\n\nアンマウントしますか?",
            "{0} file(s) are still uploading.\n\nUnmounting now discards those transfers, and the next attempt starts over from the beginning. Waiting for them to finish is recommended.\n\nUnmount anyway?"
        ),
        ["CheckUseProxy"] = ("プロキシサーバーを使用する", "Use a proxy server"),
        ["LabelProxyHost"] = ("プロキシホスト", "Proxy Host"),
        ["LabelProxyPort"] = ("ポート", "Port"),
        ["LabelProxyUser"] = ("ユーザー名 (任意)", "Username (optional)"),
        ["LabelProxyPassword"] = ("パスワード (任意)", "Password (optional)"),
        ["LabelUploadLimit"] = ("アップロード帯域制限 (KB/s, 0=無制限)", "Upload Bandwidth Limit (KB/s, 0 = unlimited)"),
        ["LabelDownloadLimit"] = ("ダウンロード帯域制限 (KB/s, 0=無制限)", "Download Bandwidth Limit (KB/s, 0 = unlimited)"),
        ["DriveEditRequiredFields"] = ("表示名・ドライブレター・エンドポイント・バケット名・アクセスキーは必須です。", "Display name, drive letter, endpoint, bucket name, and access key are required."),
        ["DriveEditInvalidNumbers"] = ("数値項目に正しい値を入力してください。", "Please enter valid values for the numeric fields."),
        ["ButtonTestConnection"] = ("接続テスト", "Test Connection"),
        ["TestConnectionRequiredFields"] = ("接続テストにはエンドポイント・バケット名・アクセスキーが必要です。", "Endpoint, bucket name, and access key are required to test the connection."),
        ["TestConnectionInProgress"] = ("接続を確認しています...", "Testing connection..."),
        ["TestConnectionSuccess"] = ("接続に成功しました。", "Connection succeeded."),
        ["TestConnectionFailed"] = ("接続に失敗しました: {0}", "Connection failed: {0}"),
        ["NetworkPathChecking"] = ("通信経路を確認しています...", "Checking network path..."),
        ["NetworkPathLabel"] = ("通信経路: {0}", "Network path: {0}"),
        ["BucketNotAllowedByPolicy"] = ("バケット「{0}」は管理者ポリシーで許可されていません。", "Bucket \"{0}\" is not allowed by the administrator's policy."),

        // キャッシュ
        ["TabCache"] = ("キャッシュ", "Cache"),
        ["CheckUseCache"] = ("このドライブでキャッシュを使用する", "Use a local cache for this drive"),
        ["CacheExplanation"] = ("ファイルの内容とフォルダ一覧をローカルディスクに保持し、Explorerでの参照・再表示を高速化します。他のツールでこのドライブの内容が変更された場合、反映されるまで最大10秒程度かかることがあります。", "Keeps file content and folder listings on local disk to speed up browsing and re-opening in Explorer. Changes made by other tools may take up to ~10 seconds to appear."),
        ["LabelCacheMaxSize"] = ("最大キャッシュ容量 (MB)", "Max Cache Size (MB)"),
        ["ButtonClearCache"] = ("キャッシュを消去", "Clear Cache"),
        ["CacheClearedSuccess"] = ("キャッシュを消去しました。", "Cache cleared."),
        ["CacheClearFailed"] = ("キャッシュの消去に失敗しました: {0}", "Failed to clear cache: {0}"),
        ["LabelCacheStats"] = ("キャッシュ統計", "Cache Statistics"),
        ["CacheStatsEmpty"] = ("まだ統計データがありません。ドライブをマウントしてファイルにアクセスすると記録されます。", "No statistics yet. Mount the drive and access some files to start recording."),
        ["CacheStatsSummary"] = ("キャッシュヒット: {0}回 / ミス: {1}回 (ヒット率 {2:F0}%)\nダウンロードを節約できた量: {3}", "Cache hits: {0} / misses: {1} (hit rate {2:F0}%)\nDownload volume saved: {3}"),

        // セキュリティ(クライアント側暗号化/異常検知)
        ["TabSecurity"] = ("セキュリティ", "Security"),
        ["LabelEncryptionSection"] = ("クライアント側暗号化 (E2E)", "Client-Side Encryption (E2E)"),
        ["CheckClientEncryption"] = ("このドライブのファイルをクライアント側で暗号化する", "Encrypt this drive's files client-side"),
        ["EncryptionExplanation"] = ("有効にすると、ファイルはこのPC上で暗号化されてからS3にアップロードされ、ダウンロード後にこのPC上で復号されます。S3側には暗号化されたデータのみが保存され、RenviNor.を含め誰も平文を見ることはできません。", "When enabled, files are encrypted on this PC before upload and decrypted on this PC after download. Only encrypted data is ever stored in S3 — nobody, including RenviNor., can see the plaintext."),
        ["EncryptionWarning"] = ("重要: このパスフレーズを紛失すると、暗号化済みのファイルは永久に復元できません。パスフレーズを変更すると、以前のパスフレーズで暗号化されたファイルは復号できなくなります。安全な場所に控えを保管してください。", "Important: if you lose this passphrase, encrypted files can never be recovered. Changing the passphrase makes files encrypted under the old one unreadable. Keep a backup copy somewhere safe."),
        ["LabelEncryptionPassphrase"] = ("パスフレーズ", "Passphrase"),
        ["EncryptionNotYetSet"] = ("まだ暗号化キーは生成されていません(保存時に新規生成されます)。", "No encryption key has been generated yet (one will be created when you save)."),
        ["CheckEscrow"] = ("IT管理者による復旧を許可する(Site)", "Allow IT admin recovery (Site)"),
        ["EscrowExplanation"] = ("有効にすると、パスフレーズをこのライセンスのSiteサーバー自身の鍵で暗号化して送信し、緊急時にSite管理者が復元できるようにします。ライセンスサーバーがSiteでない場合は利用できません。", "When enabled, the passphrase is encrypted with this license's own Site server's key and uploaded so the Site admin can recover it in an emergency. Unavailable unless this drive's license server is a Site server."),
        ["EscrowUploaded"] = ("IT管理者向けにパスフレーズを送信しました。", "Passphrase sent for IT admin recovery."),
        ["EscrowFailed"] = ("パスフレーズの送信に失敗しました: {0}", "Failed to send the passphrase for recovery: {0}"),
        ["EscrowNotSiteServer"] = ("このライセンスサーバーはSiteではないため、この機能は利用できません。", "This license server isn't a Site server, so this feature isn't available."),
        ["EncryptionAlreadySet"] = ("このドライブの暗号化キーは生成済みです。パスフレーズを変更すると既存の暗号化済みファイルが復号できなくなります。", "This drive's encryption key already exists. Changing the passphrase will make existing encrypted files undecryptable."),
        ["EncryptionPassphraseRequired"] = ("クライアント側暗号化を有効にする場合はパスフレーズを入力してください。", "Enter a passphrase to enable client-side encryption."),
        ["LabelAnomalySection"] = ("異常検知(ランサムウェア対策)", "Anomaly Detection (Ransomware Protection)"),
        ["CheckAnomalyDetection"] = ("短時間に大量の削除・上書きを検知したら同期を自動的に一時停止する", "Automatically pause sync when many deletes/overwrites happen in a short time"),
        ["AnomalyExplanation"] = ("設定した件数を超える削除・上書きが監視時間内に発生すると、それ以降の削除・変更をS3へ反映するのを一時停止します。S3上の既存データは変更されません。誤検知の可能性もあるため、自動的なブロックのみで、削除は行いません。", "If more deletes/overwrites than the configured count happen within the monitoring window, further destructive changes stop being sent to S3. Existing data on S3 is not touched. Since this can also be triggered by a legitimate bulk operation, it only blocks — it never deletes anything itself."),
        ["LabelAnomalyMaxOps"] = ("検知するしきい値(件数)", "Threshold (operation count)"),
        ["LabelAnomalyWindow"] = ("監視時間(秒)", "Monitoring window (seconds)"),
        ["AnomalyPausedNotice"] = ("異常を検知したため、このドライブの同期は一時停止中です。", "Sync for this drive is currently paused after an anomaly detection."),
        ["AnomalyResumed"] = ("同期を再開しました。", "Sync resumed."),
        ["EncryptionProgressTitle"] = ("暗号化してアップロード中... / Encrypting and uploading...", "Encrypting and uploading..."),
        ["EncryptionProgressPercent"] = ("{0}%", "{0}%"),
        ["ButtonResumeSync"] = ("同期を再開", "Resume Sync"),
        ["ShareLinkEncryptionWarning"] = ("このドライブはクライアント側で暗号化されています。このリンクはS3上の暗号化されたデータをそのまま返すため、相手はダウンロードしただけではファイルを開けません。相手が復元するには、別途配布している「S3 DriveBridge Decryptor」ツールとこのドライブのパスフレーズ(リンクとは別の安全な経路で伝えてください)の両方が必要です。", "This drive is client-side encrypted. The link points at the encrypted data as stored in S3, so downloading it alone won't open the file. To recover it, the recipient needs both the separately-distributed \"S3 DriveBridge Decryptor\" tool and this drive's passphrase (share the passphrase through a different, secure channel than the link itself)."),
        ["AnomalyBalloonTitle"] = ("異常な削除/変更を検知", "Anomaly Detected"),
        ["AnomalyBalloonText"] = ("ドライブ「{0}」で短時間に{1}件の削除/変更を検知したため、同期を一時停止しました。", "Drive \"{0}\": {1} deletes/changes in a short time were detected, sync has been paused."),
        ["AnomalyDialogTitle"] = ("異常な削除/変更を検知", "Anomaly Detected"),
        ["AnomalyDialogText"] = ("ドライブ「{0}」で短時間に{1}件の削除/変更を検知したため、同期を一時停止しました。S3上のデータは変更されていません。\n\n意図した操作でない場合は、ネットワークの切断やパスワード変更などの対応を検討してください。\n意図した操作(大量ファイルの整理など)であれば、今すぐ同期を再開できます。\n\n今すぐ同期を再開しますか?", "Drive \"{0}\": {1} deletes/changes in a short time were detected, so sync was paused. Data on S3 has not been changed.\n\nIf this wasn't intentional, consider disconnecting the network or changing your password.\nIf this was an intentional bulk operation, you can resume sync now.\n\nResume sync now?"),
        ["TrayResumeSync"] = ("⚠ {0}: 同期を再開", "⚠ {0}: Resume Sync"),
        ["EncryptedFileBlockedBalloonTitle"] = ("暗号化されたファイルを開けません", "Cannot Open Encrypted File"),
        ["EncryptedFileBlockedBalloonText"] = ("「{0}」は暗号化されていますが、ドライブ「{1}」ではクライアント側暗号化が無効です。開くには、正しいパスフレーズでこのドライブの暗号化を有効にしてください。", "\"{0}\" is encrypted, but drive \"{1}\" doesn't have client-side encryption enabled. Enable encryption on this drive with the correct passphrase to open it."),

        // ライセンス
        ["LicenseWindowTitle"] = ("ライセンス", "License"),
        ["LabelLicenseKey"] = ("ライセンスキー", "License Key"),
        ["ButtonActivateLicense"] = ("ライセンスを有効化", "Activate License"),
        ["ButtonOpenPurchasePage"] = ("購入ページを開く", "Open Purchase Page"),
        ["LabelLicenseServerUrl"] = ("ライセンスサーバーURL(空欄の場合はローカル試用モード)", "License Server URL (leave blank for local trial mode)"),
        ["LabelDepartment"] = ("所属部門(任意)", "Department (optional)"),
        ["DepartmentExplanation"] = ("Siteライセンスサーバーの「利用状況・コスト」画面で部門別にコストを集計する際に使用します。", "Used to break down cost by department on the Site license server's usage/cost dashboard."),
        ["ButtonSaveServerSettings"] = ("サーバー設定を保存(次回起動時に反映)", "Save Server Settings (applies on next launch)"),
        ["ImageDeploymentKeySaved"] = (
            "イメージ配布用のキーを保存済みです。このPCから作成したイメージは、展開先で起動しただけでライセンスが有効になります。",
            "A key for image deployment has been saved. Machines built from an image of this PC become licensed as soon as they start."
        ),
        ["ImageDeploymentKeyStale"] = (
            "イメージ配布用に保存されているキーが、現在使用中のライセンスキーと異なります。このPCからイメージを作成すると、古いキーが展開先に配られます。別のWindowsユーザーで有効化し直すと解消します。",
            "The key saved for image deployment is not the one in use. An image built from this PC would hand the old key to every machine. Activating again from the account that first saved it resolves this."
        ),
        ["ImageDeploymentKeyMissing"] = (
            "イメージ配布用のキーを保存できませんでした。このPCからイメージを作成して複数台に展開する場合は、展開先で1台ずつライセンスキーの入力が必要になります。",
            "A key for image deployment could not be saved. If you build an image from this PC and deploy it to several machines, each of them will need its license key entered by hand."
        ),
        ["LicenseActiveStatus"] = ("ライセンス: 有効化済み", "License: Activated"),
        ["LicenseActiveDetail"] = ("ライセンスキー: {0}", "License key: {0}"),
        ["LicenseActiveDetailWithExpiry"] = ("ライセンスキー: {0}\n有効期限: {1} (残り{2}日)", "License key: {0}\nExpires: {1} (Remaining: {2} days)"),
        ["LicenseGraceStatus"] = ("ライセンス: 猶予期間中", "License: Grace Period"),
        ["LicenseGraceDetailActive"] = ("ライセンスサーバーに接続できないため、猶予ライセンスで動作中です。\n残り約{0}日以内に接続が回復しないと利用できなくなります。", "Could not reach the license server — running on a temporary grace license.\nThe app will stop working in about {0} days unless the connection is restored."),
        ["LicenseGraceDetailExpired"] = ("猶予期間が終了しました。ライセンスサーバーへの接続を確認してください。", "The grace period has ended. Please check the connection to the license server."),
        ["LicenseTrialStatus"] = ("ライセンス: 試用期間中", "License: Trial"),
        ["LicenseTrialDetail"] = ("試用期限: {0} (残り{1}日)", "Trial expires: {0} (Remaining: {1} days)"),
        ["LicenseExpiredStatus"] = ("ライセンス: 試用期間終了", "License: Trial Expired"),
        ["LicenseExpiredDetail"] = ("引き続きご利用いただくにはライセンスキーを入力して有効化してください。", "To continue using the app, please enter a license key to activate it."),
        ["LicenseUnknownStatus"] = ("ライセンス: 不明", "License: Unknown"),
        ["LicenseExpiryWarningTrial"] = ("試用期間はあと{0}日で終了します。継続利用にはライセンスの購入・有効化が必要です。", "The trial period ends in {0} days. Purchase and activate a license to continue."),
        ["LicenseExpiryWarningExpired"] = ("試用期間が終了しました。ライセンスキーを入力して有効化してください。", "The trial period has ended. Please enter a license key to activate."),
        ["PurchaseUrlNotSet"] = ("購入ページのURLは未設定です。", "The purchase page URL has not been set yet."),
        ["LicenseActivated"] = ("ライセンスを有効化しました。", "The license has been activated."),
        ["LicenseServerUnreachable"] = ("ライセンスサーバーに接続できませんでした。ネットワーク接続とサーバーURLを確認してください。", "Could not connect to the license server. Please check your network connection and the server URL."),
        ["ButtonReleaseThisMachine"] = ("この端末のライセンス割り当てを解除", "Release this computer's license seat"),
        ["ConfirmReleaseThisMachine"] = (
            "この端末の割り当てを解除しますか？マウント中のドライブは使えなくなり、再び使うにはライセンスキーの入力が必要になります。イメージ配布用のキーも削除されるため、この PC からイメージを作成する予定がある場合は、作成後に実行してください。",
            "Release this computer's seat? Mounted drives will stop working, and using it again will require entering the license key. The key saved for image deployment is removed as well, so if you plan to build an image from this PC, do that first."
        ),
        ["LicenseReleased"] = ("この端末の割り当てを解除しました。空いた分を別の端末で使えます。", "This computer's seat has been released. It is now free for another computer."),
        ["LicenseSeatReclaimed"] = ("【{0}】の割り当てを解除し、この端末で使えるようにしました。", "The seat held by \"{0}\" has been released and is now available to this computer."),
        ["ConfirmReclaimSingleSeat"] = (
            "ライセンスに空きがありません。使用中の端末の割り当てを解除して、この端末で使いますか？解除された端末ではドライブが使えなくなります。なおこの操作は 1 台契約の場合のみ実行できます。",
            "No seats are free on this license. Release the seat held by the computer using it and use it here? Drives on the released computer will stop working. This is only possible on a one-computer license."
        ),
        ["LicenseSeatReclaimedButNotActivated"] = (
            "【{0}】の割り当てを解除しましたが、この端末の有効化には失敗しました。もう一度「ライセンスを有効化」をお試しください。",
            "The seat held by \"{0}\" was released, but activating this computer failed. Please press Activate License again."
        ),
        ["LicenseReleasedLocallyOnly"] = (
            "この端末での使用を停止しましたが、ライセンスサーバに連絡できませんでした。サーバ上の割り当ては、無通信の自動回収まで残ります。",
            "This computer has stopped using the license, but the license server could not be reached. Its seat stays taken there until it is reclaimed for inactivity."
        ),
        ["UnknownMachineName"] = ("以前の端末", "your previous computer"),
        ["LicenseNoSeatsAvailable"] = (
            "ライセンスキーは有効ですが、契約数の空きがありません。使用していない端末の割り当てを解除するか、ライセンス数の追加をご検討ください。",
            "The license key is valid, but no seats are free. Release a machine that is no longer in use, or add licenses."
        ),
        ["LicenseKeyInvalid"] = ("ライセンスキーが無効です。", "The license key is invalid."),
        ["ServerSettingsSaved"] = ("サーバー設定を保存しました。反映にはアプリの再起動が必要です。", "Server settings saved. Restart the app for changes to take effect."),
        ["ButtonImportLicenseFile"] = ("ライセンスファイルを読み込む...", "Import License File..."),
        ["ImportLicenseFileDialogTitle"] = ("ライセンスファイルを選択", "Select License File"),
        ["ImportLicenseFileFilter"] = ("ライセンスファイル (*.json)|*.json|すべてのファイル (*.*)|*.*", "License files (*.json)|*.json|All files (*.*)|*.*"),
        ["LicenseFileImported"] = ("ライセンスファイルを読み込みました。「有効化」を押して認証してください。", "License file imported. Press \"Activate\" to authenticate."),
        ["LicenseFileImportedServerChanged"] = (
            "ライセンスファイルを読み込み、ライセンスサーバーURLもこのライセンスの発行元に合わせて更新しました。アプリを再起動してから「有効化」を押して認証してください。",
            "License file imported, and the license server URL was updated to match where this license was issued from. Restart the app, then press \"Activate\" to authenticate."
        ),
        ["LicenseFileInvalid"] = ("このファイルは有効なライセンスファイルではありません。", "This file is not a valid license file."),

        // バージョン情報
        ["AboutWindowTitle"] = ("バージョン情報", "About"),
        ["AboutDescription"] = ("AWS S3をWindowsネットワークドライブとしてマウントするアプリケーション", "An application that mounts AWS S3 as a Windows network drive"),
        ["AboutPublisher"] = ("発行元: RenviNor.", "Publisher: RenviNor."),
        ["AboutVersion"] = ("バージョン {0}", "Version {0}"),

        // ログ設定
        ["LoggingWindowTitle"] = ("ログ設定", "Log Settings"),
        ["LabelLogFolder"] = ("ログ保存フォルダ", "Log Folder"),
        ["ButtonBrowse"] = ("参照...", "Browse..."),
        ["CheckVerboseLogging"] = ("詳細ログを出力する", "Enable verbose logging"),
        ["LabelRetainedCount"] = ("ログ保持世代数(日次ローテーション)", "Retained Log Files (daily rotation)"),
        ["LoggingInvalidRetainedCount"] = ("ログ保持世代数には1以上の整数を入力してください。", "Please enter an integer of 1 or more for the retained log file count."),
        ["LoggingFolderRequired"] = ("ログ保存フォルダを指定してください。", "Please specify a log folder."),
        ["LoggingSaved"] = ("ログ設定を保存しました。次回起動時から反映されます。", "Log settings saved. Changes take effect on next launch."),

        // ファイル共有リンク生成
        ["FileLinkWindowTitle"] = ("ファイル共有リンクの生成", "Generate File Share Link"),
        ["LabelDrive"] = ("ドライブ", "Drive"),
        ["ButtonUp"] = ("上へ", "Up"),
        ["LabelSelectedFile"] = ("選択中のファイル", "Selected File"),
        ["LabelExpiry"] = ("有効期限", "Expiration"),
        ["Expiry1Hour"] = ("1時間", "1 hour"),
        ["Expiry1Day"] = ("1日", "1 day"),
        ["Expiry7Days"] = ("7日", "7 days"),
        ["Expiry30Days"] = ("30日", "30 days"),
        ["CheckUseHttp"] = ("HTTP (非TLS) のリンクを生成する", "Generate an HTTP (non-TLS) link"),
        ["ButtonGenerateLink"] = ("リンクを生成", "Generate Link"),
        ["LabelShareLink"] = ("共有リンク", "Share Link"),
        ["ButtonCopy"] = ("コピー", "Copy"),
        ["ListingFailed"] = ("一覧の取得に失敗しました: {0}", "Failed to retrieve the listing: {0}"),
        ["LinkGenerationFailed"] = ("リンクの生成に失敗しました: {0}", "Failed to generate the link: {0}"),

        // 使用状況とコスト目安
        ["UsageWindowTitle"] = ("使用状況とコスト目安", "Usage and Cost Estimate"),
        ["UsageDisclaimer"] = ("これはアプリ内で計測したリクエスト数・転送量に、下記の単価を掛けた概算です。ストレージ容量課金は含まれておらず、実際の請求額とは異なる場合があります。正確な金額はAWS等の請求画面をご確認ください。", "This is only an estimate based on request counts and transferred bytes measured by this app, multiplied by the rates below. Storage costs are not included, and actual billing may differ. Check your provider's billing page for the exact amount."),
        ["UsageSameRegionEc2Suffix"] = ("EC2同一リージョンのため転送料$0", "$0 transfer, same-region EC2"),
        ["UsagePricingHeader"] = ("料金単価(編集可能)", "Rates (editable)"),
        ["LabelPricePut"] = ("PUT/COPY (USD/1000件)", "PUT/COPY (USD/1000 req)"),
        ["LabelPriceGet"] = ("GET/HEAD (USD/1000件)", "GET/HEAD (USD/1000 req)"),
        ["LabelPriceList"] = ("LIST (USD/1000件)", "LIST (USD/1000 req)"),
        ["LabelPriceTransfer"] = ("転送量 (USD/GB)", "Data Transfer Out (USD/GB)"),
        ["ButtonSavePricing"] = ("単価を保存", "Save Rates"),
        ["ButtonRefresh"] = ("更新", "Refresh"),
        ["ButtonResetUsage"] = ("選択ドライブをリセット", "Reset Selected Drive"),
        ["ColumnUsageGet"] = ("GET", "GET"),
        ["ColumnUsagePut"] = ("PUT", "PUT"),
        ["ColumnUsageList"] = ("LIST", "LIST"),
        ["ColumnUsageDelete"] = ("DELETE", "DELETE"),
        ["ColumnUsageUploaded"] = ("アップロード量", "Uploaded"),
        ["ColumnUsageDownloaded"] = ("ダウンロード量", "Downloaded"),
        ["ColumnUsageCost"] = ("概算コスト", "Est. Cost"),
        ["ColumnUsageSince"] = ("集計開始日", "Since"),
        ["UsageInvalidPricing"] = ("単価には数値を入力してください。", "Please enter numeric values for the rates."),
        ["UsagePricingSaved"] = ("単価を保存しました。", "Rates saved."),
        ["UsageResetDone"] = ("選択したドライブの集計をリセットしました。", "Usage for the selected drive was reset."),

        // 共有リンク履歴
        ["ShareLinkManagerTitle"] = ("共有リンクの管理", "Manage Share Links"),
        ["ShareLinkManagerDisclaimer"] = ("これはこのアプリ内で生成した共有リンクの履歴です。S3の署名付きURLはサーバー側で無効化する仕組みがないため、「削除」や「無効化」はこの一覧上の表示のみに影響し、URLを実際に使えなくするものではありません。既にURLを知っている相手は、有効期限が切れるまで引き続きアクセスできます。", "This is a local history of share links generated by this app. Because S3 presigned URLs cannot be revoked server-side, \"Delete\" and \"Disable\" only affect what this list shows you — they do not actually invalidate the URL. Anyone who already has the link can still use it until it expires."),
        ["ButtonCopyLink"] = ("リンクをコピー", "Copy Link"),
        ["ButtonDisableLocally"] = ("無効化(ローカル)", "Disable (Local)"),
        ["ButtonEnableLocally"] = ("有効化(ローカル)", "Enable (Local)"),
        ["ButtonDelete"] = ("削除", "Delete"),
        ["ColumnShareLinkDrive"] = ("ドライブ", "Drive"),
        ["ColumnShareLinkKey"] = ("ファイル", "File"),
        ["ColumnShareLinkCreated"] = ("作成日時", "Created"),
        ["ColumnShareLinkExpires"] = ("有効期限", "Expires"),
        ["ColumnShareLinkStatus"] = ("状態", "Status"),
        ["ShareLinkStatusActive"] = ("有効", "Active"),
        ["ShareLinkStatusExpired"] = ("期限切れ", "Expired"),
        ["ShareLinkStatusDisabledLocally"] = ("無効化済み(ローカル表示のみ)", "Disabled (local only)"),
        ["ShareLinkDeleteConfirm"] = ("この履歴からリンクを削除しますか?(実際のURLは無効化されません)", "Remove this link from the history? (The actual URL will not be invalidated.)"),

        // バージョン履歴
        ["VersionHistoryWindowTitle"] = ("バージョン履歴", "Version History"),
        ["LabelVersionHistory"] = ("バージョン一覧", "Versions"),
        ["ColumnVersionModified"] = ("更新日時", "Modified"),
        ["ColumnVersionSize"] = ("サイズ", "Size"),
        ["ColumnVersionCurrent"] = ("状態", "Status"),
        ["VersionCurrentLabel"] = ("現在のバージョン", "Current version"),
        ["ButtonRestoreVersion"] = ("このバージョンに復元", "Restore This Version"),
        ["VersionHistoryNotAvailable"] = ("このファイルのバージョン履歴はありません(バケットのバージョニングが無効か、初回アップロードの可能性があります)。", "No version history for this file (bucket versioning may be disabled, or this is the first upload)."),
        ["VersionListFailed"] = ("バージョン一覧の取得に失敗しました: {0}", "Failed to retrieve version history: {0}"),
        ["VersionRestoreConfirm"] = ("{0} を {1} 時点のバージョンに復元しますか?現在の内容は新しいバージョンとして残ります。", "Restore {0} to the version from {1}? The current content will remain available as a version too."),
        ["VersionRestoreDone"] = ("復元しました。", "Restored."),
        ["VersionRestoreFailed"] = ("復元に失敗しました: {0}", "Restore failed: {0}"),

        // タスクトレイ
        ["TrayOpenSettings"] = ("設定を開く", "Open Settings"),
        ["TrayNoDrives"] = ("ドライブが設定されていません", "No drives configured"),
        ["TrayExit"] = ("終了", "Exit"),
        ["DriveMounted"] = ("マウント中", "Mounted"),
        ["DriveNotMounted"] = ("未マウント", "Not mounted"),
        ["TrayOperationFailed"] = ("操作に失敗しました: {0}", "Operation failed: {0}"),
        ["ConflictBalloonTitle"] = ("書込みの競合を検知しました", "Write conflict detected"),
        ["ConflictBalloonText"] = ("{0} は他の場所で変更されていたため、あなたの変更は {1} として保存されました。", "{0} was changed elsewhere, so your edit was saved as {1} instead."),
        ["OfflineQueuedBalloonTitle"] = ("接続できないため保留しました", "Saved offline — will sync later"),
        ["OfflineQueuedBalloonText"] = ("{0} をアップロードできませんでした。接続が復旧次第、自動的に再送信します。", "{0} couldn't be uploaded right now. It will be sent automatically once the connection is back."),
        ["OfflineSyncedBalloonTitle"] = ("保留していた変更を同期しました", "Offline edit synced"),
        ["OfflineSyncedBalloonText"] = ("{0} のアップロードが完了しました。", "{0} has been uploaded."),
        ["TrayLicenseTitle"] = ("S3 DriveBridge - ライセンス", "S3 DriveBridge - License"),
        ["LicenseExpiredMessage"] = ("ライセンスの有効期限が切れているか、ライセンスが有効化されていません。\n「設定」メニューの「ライセンス」からライセンスキーを入力して有効化するか、購入ページをご確認ください。", "The license has expired or has not been activated.\nEnter a license key to activate it from Settings > License, or check the purchase page."),
        ["TrialEndingSoon"] = ("試用期間はあと{0}日で終了します。", "The trial period ends in {0} days."),
        ["TrialEnded"] = ("試用期間が終了しました。ライセンスを有効化してください。", "The trial period has ended. Please activate a license."),
        ["LicenseExpiringSoon"] = ("ライセンスの有効期限まであと{0}日です。更新をご検討ください。", "The license expires in {0} days. Please consider renewing."),
        ["GraceLicenseActivated"] = ("ライセンスサーバーに接続できないため、猶予ライセンスに切り替わりました。あと72時間以内に接続が回復しないとご利用いただけなくなります。", "Could not reach the license server, so a temporary grace license is now active. The app will stop working if the connection isn't restored within 72 hours."),
        ["ModeReadOnly"] = ("読取専用", "Read-only"),
        ["ModeReadWrite"] = ("読み書き", "Read/Write"),

        // 表示言語
        ["LanguageWindowTitle"] = ("表示言語", "Language"),
        ["LabelSelectLanguage"] = ("表示言語を選択してください", "Please select a display language"),
        ["OptionAuto"] = ("OSの設定に従う", "Follow OS setting"),
        ["OptionJapanese"] = ("日本語", "Japanese"),
        ["OptionEnglish"] = ("English", "English"),
        ["RestartRequiredMessage"] = ("言語設定を変更しました。今すぐアプリを再起動しますか?", "The language setting has changed. Restart the app now?"),
    };
}
