/*
 * Supplies the desktop's user-facing messages in European Portuguese, Brazilian Portuguese or
 * English, choosing the wording at the moment each text is read. Most text members hand their
 * three wordings to T, which switches on Language. Language gives the value of an AsyncLocal scope
 * when one is active for the current asynchronous flow, and otherwise the process-wide choice
 * stored by Use. Every name that comes in through Use, Detect or Scope goes through Map first, so
 * the language held is always one of the three tags. Texts are properties and methods rather than
 * stored fields, so a string a caller keeps stays in the language that was current when it was
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// The texts the desktop shows itself, each written in the three languages
    /// it supports.
    /// </summary>
    internal static class Texts
    {
        /// <summary>
        /// The three tags are the only values Map returns and the only ones T tells apart. T
        /// compares Language with them by ordinary string equality, so they must keep exactly this
        /// case and spelling: "pt-BR", not "pt-br".
        /// </summary>
        public const string PtPT = "pt-PT";
        public const string PtBR = "pt-BR";
        /// <summary>
        /// English is also what Map answers for anything that is not Portuguese, so it is the
        /// fallback for null, blank or unknown names.
        /// </summary>
        public const string En = "en";

        /// <summary>
        /// Holds the tags in the order PtPT, PtBR, En. IsSupported searches this list with ordinal
        /// comparison, so only these exact spellings count as supported, even though Map accepts
        /// many more shapes.
        /// </summary>
        public static readonly IReadOnlyList<string> Supported = new[] { PtPT, PtBR, En };

        /// <summary>
        /// Process-wide language, PtPT until Use is first called. Language reads it only when the
        /// current flow has no scope, so calling Use while a scope is active does not change texts
        /// built inside that scope.
        /// </summary>
        private static string _language = PtPT;

        // AsyncLocal, not ThreadStatic: the print jobs move between threads across
        // awaits and still carry their own language.
        private static readonly AsyncLocal<string?> Scoped = new();

        /// <summary>
        /// The language the next text built is written in. The GUI threads leave it
        /// with the setting and the windows read it.
        /// </summary>
        public static string Language
        {
            // A null scope value means no Scope is active in this flow, so the global choice
            // applies. Scope never stores null itself, but disposing the outermost scope puts null
            // back. Example: after Use("en") with a scope of "pt-BR" open, reads inside the scope
            // give PtBR, while reads on other flows give En.
            get => Scoped.Value ?? _language;
            // Only Use writes through this setter, and always with a value from Map. It changes
            // the global field and leaves Scoped untouched.
            private set => _language = value;
        }

        /// <summary>
        /// Switches the language; a name that is not supported is mapped the same
        /// way as <see cref="Map"/> does, so one that is not Portuguese ends up as English.
        /// </summary>
        public static void Use(string language)
        {
            // Example: Use("pt_BR") becomes "pt-br" inside Map and stores PtBR, while Use("es-ES")
            // stores En. The new value applies to texts read afterwards on every flow without an
            // active scope. Strings already built keep their old wording.
            Language = Map(language);
        }

        /// <summary>
        /// The language when there is no setting yet, from the Windows UI culture:
        /// an unknown one falls to English.
        /// </summary>
        public static string Detect(CultureInfo ui) => Map(ui?.Name);

        /// <summary>
        /// Stricter than Map: only an exact, case-sensitive match with one of the three tags
        /// passes, and null fails. Example: "pt-BR" passes, but "pt-br", "pt_BR" and "pt" fail
        /// here, although Map would turn each of them into a supported tag.
        /// </summary>
        public static bool IsSupported(string? language) =>
            language is not null && Supported.Contains(language, StringComparer.Ordinal);

        /// <summary>
        /// A tag in whatever shape into one of the three: Portuguese from Brazil keeps
        /// the Brazilian variant, other Portuguese variants only keep the language, and
        /// anything that is not Portuguese answers English.
        /// </summary>
        internal static string Map(string? name)
        {
            // Normalizes before comparing. Null becomes an empty tag, surrounding spaces are cut,
            // underscores become hyphens, and letters are lowered with the invariant culture, so
            // the result does not depend on the machine's culture. Example: " PT_br " becomes
            // "pt-br".
            var tag = (name ?? "").Trim().Replace('_', '-').ToLowerInvariant();
            // The Brazilian check must run first, because "pt-br" also starts with "pt-" and would
            // otherwise fall into the European branch. The trailing hyphen in "pt-br-" keeps
            // longer tags such as "pt-br-x" Brazilian. A tag like "pt-brx" fails this check and
            // ends up as PtPT below.
            if (tag == "pt-br" || tag.StartsWith("pt-br-", StringComparison.Ordinal))
            {
                return PtBR;
            }

            // Every other Portuguese form lands here: "pt", "pt-ao" and "pt-pt" all give PtPT. A
            // tag like "ptx" is neither exactly "pt" nor hyphenated, so it goes on to English.
            if (tag == "pt" || tag.StartsWith("pt-", StringComparison.Ordinal))
            {
                return PtPT;
            }

            // Reached for a null, empty or whitespace-only name and for every non-Portuguese tag,
            // such as "fr-fr" or "en-gb". No input makes Map throw or return null.
            return En;
        }

        /// <summary>
        /// Sets the language for the current asynchronous flow until the returned
        /// object is disposed, which puts back the one before.
        /// </summary>
        internal static IDisposable Scope(string language)
        {
            // Keeps this flow's current value, which is null when no outer scope exists. Restore
            // writes it back, so nested scopes unwind to the enclosing scope's language rather
            // than straight to the global one.
            var previous = Scoped.Value;
            // Mapped the same way as in Use, so a scope always holds one of the three tags. The
            // value flows into work later started or awaited from this flow. A change made inside
            // an async method does not reach that method's caller once it returns, so open and
            // dispose the scope in the method that builds the texts.
            Scoped.Value = Map(language);
            // Dispose writes the captured previous value on whichever flow calls it. Example: with
            // global En, open Scope("pt-BR") and then Scope("pt-PT"). Disposing the inner one
            // gives PtBR again; disposing the outer one then stores null, so texts fall back to
            // En.
            return new Restore(() => Scoped.Value = previous);
        }

        /// <summary>
        /// Wraps the undo action as an IDisposable, so a caller can hold a scope in a using
        /// statement. The primary-constructor parameter is captured for the object's whole life.
        /// </summary>
        private sealed class Restore(Action restore) : IDisposable
        {
            /// <summary>
            /// Runs the action on every call and keeps no flag. A second Dispose therefore writes
            /// the saved value again, which also undoes any scope opened after the first Dispose.
            /// </summary>
            public void Dispose() => restore();
        }

        /// <summary>
        /// Picks one of the three wordings for the language at the moment of the call, so a
        /// property built on it returns a fresh string in the current language on every read. The
        /// discard arm covers PtPT. Because Language only ever holds a mapped tag, no other value
        /// reaches it in practice.
        /// </summary>
        private static string T(string ptPT, string ptBR, string en) => Language switch
        {
            PtBR => ptBR,
            En => en,
            _ => ptPT,
        };

        /// <summary>
        /// The detail goes into all three wordings exactly as given, so its own text stays in
        /// whatever language produced it. The two line breaks leave a blank line before the pointer
        /// to the error log. Example in English with "disk full": "An unexpected error occurred:
        /// disk full", a blank line, then the log hint.
        /// </summary>
        public static string UnexpectedError(string detail) => T(
            $"Ocorreu um erro inesperado: {detail}\n\nFicou no registo de erros (Acerca do Fenvaza > Informação para o suporte).",
            $"Ocorreu um erro inesperado: {detail}\n\nFicou gravado no log de erros (Sobre o Fenvaza > Informações para o suporte).",
            $"An unexpected error occurred: {detail}\n\nIt was written to the error log (About Fenvaza > Support information).");

        // Install
        public static string UninstallQuestion => T(
            "Remover o Fenvaza deste computador?",
            "Remover o Fenvaza deste computador?",
            "Remove Fenvaza from this computer?");

        /// <summary>
        /// Both Portuguese arguments are the same here. T still receives them separately, so later
        /// editing one variant only changes what readers of that variant see.
        /// </summary>
        public static string Uninstalled => T(
            "O Fenvaza foi removido.",
            "O Fenvaza foi removido.",
            "Fenvaza has been removed.");

        /// <summary>
        /// These are verbatim strings, so the backslashes in the folder names are literal.
        /// %AppData% and %LocalAppData% appear exactly as written for the user to type; this code
        /// does not expand them.
        /// </summary>
        public static string UninstallIncomplete => T(
            @"O Fenvaza foi removido, mas ficaram pastas por apagar (um Fenvaza aberto?). Feche o Fenvaza e apague %AppData%\Fenvaza e %LocalAppData%\Fenvaza, ou desinstale outra vez.",
            @"O Fenvaza foi removido, mas ficaram pastas por apagar (um Fenvaza aberto?). Feche o Fenvaza e apague %AppData%\Fenvaza e %LocalAppData%\Fenvaza, ou desinstale novamente.",
            @"Fenvaza was removed, but some folders were left behind (is Fenvaza open?). Close Fenvaza and delete %AppData%\Fenvaza and %LocalAppData%\Fenvaza, or uninstall again.");

        /// <summary>
        /// Example: InstallAlreadyDone("X") gives "Version X is already installed. Nothing to do."
        /// in English. The version text is inserted unchanged.
        /// </summary>
        public static string InstallAlreadyDone(string version) => T(
            $"A versão {version} já está instalada. Nada a fazer.",
            $"A versão {version} já está instalada. Nada a fazer.",
            $"Version {version} is already installed. Nothing to do.");

        /// <summary>
        /// The two Portuguese variants differ only in the closing phrase, "outra vez" against
        /// "novamente". Unlike WebViewMissing, this text asks the user to install the runtime
        /// themselves.
        /// </summary>
        public static string InstallNoWebView => T(
            "Falta o WebView2 Runtime da Microsoft, de que o Fenvaza precisa. Instale-o (o Windows 11 já o traz) e tente outra vez.",
            "Falta o WebView2 Runtime da Microsoft, de que o Fenvaza precisa. Instale-o (o Windows 11 já o traz) e tente novamente.",
            "The Microsoft WebView2 Runtime, which Fenvaza needs, is missing. Install it (Windows 11 already includes it) and try again.");

        /// <summary>
        /// Each wording gives the refusal, the reason that the SYSTEM profile would receive the
        /// install, and the way out, which is running it in the user context. SYSTEM is kept
        /// untranslated in all three.
        /// </summary>
        public static string InstallAsSystem => T(
            "A instalação não corre como SYSTEM: instalaria no perfil do SYSTEM e não no do utilizador. Corra-a no contexto do utilizador.",
            "A instalação não corre como SYSTEM: instalaria no perfil do SYSTEM e não no do usuário. Execute-a no contexto do usuário.",
            "Installation does not run as SYSTEM: it would install into the SYSTEM profile, not the user's. Run it in the user context.");

        /// <summary>
        /// Example: InstallFailed("access denied") gives "Não foi possível instalar: access denied"
        /// in pt-PT. The detail is not translated, and no period is added after it.
        /// </summary>
        public static string InstallFailed(string detail) => T(
            $"Não foi possível instalar: {detail}",
            $"Não foi possível instalar: {detail}",
            $"Could not install: {detail}");

        // Update
        public static string PrepareFailed(string detail) => T(
            $"Não foi possível preparar a aplicação: {detail}",
            $"Não foi possível preparar o aplicativo: {detail}",
            $"Could not prepare the application: {detail}");

        /// <summary>
        /// Takes three values in a fixed order: the version that failed, the version that could not
        /// be put back, and the folder. Example in English with "B", "A", "F": "Fenvaza version B
        /// did not start on this computer and version A could not be restored.", then a blank line
        /// and the rename instruction naming folder F. The two file names are identical in every
        /// wording.
        /// </summary>
        public static string RollbackFailed(string version, string current, string folder) => T(
            $"A versão {version} do Fenvaza não arrancou neste computador e não foi possível repor a versão {current}.\n\nNa pasta {folder}, mude o nome de Fenvaza.antigo.exe para Fenvaza.exe.",
            $"A versão {version} do Fenvaza não iniciou neste computador e não foi possível restaurar a versão {current}.\n\nNa pasta {folder}, renomeie Fenvaza.antigo.exe para Fenvaza.exe.",
            $"Fenvaza version {version} did not start on this computer and version {current} could not be restored.\n\nIn the folder {folder}, rename Fenvaza.antigo.exe to Fenvaza.exe.");

        // The editor window
        public static string WindowTitle(string version, bool development) =>
            $"Fenvaza {version}{(development ? T(" (desenvolvimento)", " (desenvolvimento)", " (development)") : "")}";

        /// <summary>
        /// Only exactly 1 takes the singular sentence. Every other count, including 0 and negative
        /// values, takes the plural one with the number inserted. Example: 3 in English gives "3
        /// documents have unsaved changes that could not be kept for the next session.", a blank
        /// line, then "Close anyway?".
        /// </summary>
        public static string CloseWithUnsaved(int documents) => documents == 1
            ? T(
                "Há 1 documento com alterações por guardar que não foi possível guardar para a próxima sessão.\n\nFechar mesmo assim?",
                "Há 1 documento com alterações não salvas que não foi possível salvar para a próxima sessão.\n\nFechar mesmo assim?",
                "1 document has unsaved changes that could not be kept for the next session.\n\nClose anyway?")
            : T(
                $"Há {documents} documentos com alterações por guardar que não foi possível guardar para a próxima sessão.\n\nFechar mesmo assim?",
                $"Há {documents} documentos com alterações não salvas que não foi possível salvar para a próxima sessão.\n\nFechar mesmo assim?",
                $"{documents} documents have unsaved changes that could not be kept for the next session.\n\nClose anyway?");

        // Migration
        public static string MigrationPageUnavailable => T(
            "Página interna indisponível.",
            "Página interna indisponível.",
            "Internal page unavailable.");

        /// <summary>
        /// A short phrase with a final period, worded the same in both Portuguese variants.
        /// </summary>
        public static string MigrationSessionUnreadable => T(
            "Sessão nova ilegível.",
            "Sessão nova ilegível.",
            "New session unreadable.");

        /// <summary>
        /// Differs from InstallNoWebView: this one tells the user to ask their IT staff rather than
        /// install the runtime themselves. Here the two Portuguese variants are worded differently
        /// throughout.
        /// </summary>
        public static string WebViewMissing => T(
            "Falta o componente Microsoft Edge WebView2 Runtime neste computador. Peça à informática para o instalar.",
            "O componente Microsoft Edge WebView2 Runtime não está instalado neste computador. Peça à TI para instalá-lo.",
            "The Microsoft Edge WebView2 Runtime component is missing on this computer. Ask your IT department to install it.");

        /// <summary>
        /// The status value sits inside parentheses in every wording. Example:
        /// EditorLoadFailed("S") gives "Could not open the editor (S). Close Fenvaza and open it
        /// again." in English.
        /// </summary>
        public static string EditorLoadFailed(string status) => T(
            $"Não foi possível abrir o editor ({status}). Feche e volte a abrir o Fenvaza.",
            $"Não foi possível abrir o editor ({status}). Feche e abra o Fenvaza novamente.",
            $"Could not open the editor ({status}). Close Fenvaza and open it again.");

        /// <summary>
        /// Takes the server first and the detail second; swapping them would put the detail inside
        /// the parentheses. Example: ("S", "D") gives "The development server (S) did not respond:
        /// D" in English.
        /// </summary>
        public static string DevServerNoResponse(string server, string detail) => T(
            $"O servidor de desenvolvimento ({server}) não respondeu: {detail}",
            $"O servidor de desenvolvimento ({server}) não respondeu: {detail}",
            $"The development server ({server}) did not respond: {detail}");

        /// <summary>
        /// The folder comes last, after a colon, with no closing period, so whatever the caller
        /// passes ends the sentence.
        /// </summary>
        public static string DataFolderNotFull(string folder) => T(
            $"A pasta de dados tem de ser um caminho completo: {folder}",
            $"A pasta de dados deve ser um caminho completo: {folder}",
            $"The data folder must be a full path: {folder}");

        /// <summary>
        /// The option name --editor-url appears as the same literal text in all three wordings, so
        /// renaming the option means editing all three.
        /// </summary>
        public static string DevEditorMissing => T(
            "Falta o endereço do servidor de desenvolvimento depois de --editor-url (por exemplo http://localhost:5173).",
            "Falta o endereço do servidor de desenvolvimento depois de --editor-url (por exemplo http://localhost:5173).",
            "The development server address is missing after --editor-url (for example http://localhost:5173).");

        /// <summary>
        /// The rejected value goes at the very end, after a colon that follows the example in
        /// parentheses. It is inserted as given, with no quoting.
        /// </summary>
        public static string DevEditorInvalid(string value) => T(
            $"O editor de desenvolvimento tem de estar num endereço http local, sem caminho (por exemplo http://localhost:5173): {value}",
            $"O editor de desenvolvimento deve estar em um endereço http local, sem caminho (por exemplo http://localhost:5173): {value}",
            $"The development editor must be at a local http address, without a path (for example http://localhost:5173): {value}");

        /// <summary>
        /// Example: UnsupportedArchitecture("Arm") gives "Unsupported architecture: Arm." in
        /// English. The value is followed by a period in every wording.
        /// </summary>
        public static string UnsupportedArchitecture(string arch) => T(
            $"Arquitetura não suportada: {arch}.",
            $"Arquitetura não suportada: {arch}.",
            $"Unsupported architecture: {arch}.");

        /// <summary>
        /// European Portuguese says utilizador and Brazilian says usuário, the same split this
        /// class uses in its other texts that name a user.
        /// </summary>
        public static string WindowsUserUnknown => T(
            "Utilizador do Windows desconhecido.",
            "Usuário do Windows desconhecido.",
            "Unknown Windows user.");

        /// <summary>
        /// The request type is placed after a colon as given. pt-BR says Solicitação where pt-PT
        /// says Pedido.
        /// </summary>
        public static string UnknownRequest(string type) => T(
            $"Pedido desconhecido: {type}",
            $"Solicitação desconhecida: {type}",
            $"Unknown request: {type}");

        // Settings
        public static string UnknownLanguage(string language) => T(
            $"Idioma desconhecido: {language}",
            $"Idioma desconhecido: {language}",
            $"Unknown language: {language}");

        /// <summary>
        /// The detail follows a colon. pt-PT uses guardar and pt-BR salvar for saving, a pairing
        /// repeated by the other NotSaved texts below.
        /// </summary>
        public static string LanguageNotSaved(string detail) => T(
            $"Não foi possível guardar o idioma: {detail}",
            $"Não foi possível salvar o idioma: {detail}",
            $"Could not save the language: {detail}");

        /// <summary>
        /// Same shape as LanguageNotSaved: the detail ends the sentence after a colon, and no
        /// period is added.
        /// </summary>
        public static string TestChannelNotSaved(string detail) => T(
            $"Não foi possível guardar a escolha das versões de teste: {detail}",
            $"Não foi possível salvar a escolha das versões de teste: {detail}",
            $"Could not save the test versions choice: {detail}");

        /// <summary>
        /// Example: PrinterNamesNotSaved("D") gives "Could not save the short printer names: D" in
        /// English.
        /// </summary>
        public static string PrinterNamesNotSaved(string detail) => T(
            $"Não foi possível guardar os nomes curtos das impressoras: {detail}",
            $"Não foi possível salvar os nomes curtos das impressoras: {detail}",
            $"Could not save the short printer names: {detail}");

        /// <summary>
        /// Takes no font name, so the message is the same whichever font was missing. It asks the
        /// user to reopen the window.
        /// </summary>
        public static string FontNotFound => T(
            "Essa fonte já não está instalada neste Windows. Feche a janela e volte a abri-la.",
            "Essa fonte não está mais instalada neste Windows. Feche a janela e abra-a de novo.",
            "That font is no longer installed in this Windows. Close the window and open it again.");

        /// <summary>
        /// The limit is passed in megabytes rather than fixed in the text. Example: FontTooBig(5)
        /// gives "The font is too large for the document (maximum 5 MB per file)." in English.
        /// </summary>
        public static string FontTooBig(int mb) => T(
            $"A fonte é demasiado grande para o documento (máximo {mb} MB por ficheiro).",
            $"A fonte é grande demais para o documento (máximo {mb} MB por arquivo).",
            $"The font is too large for the document (maximum {mb} MB per file).");

        /// <summary>
        /// The detail follows a colon. pt-PT says ficheiro and pt-BR arquivo for file, as in the
        /// other file texts here.
        /// </summary>
        public static string FontNotRead(string detail) => T(
            $"Não foi possível ler o ficheiro da fonte: {detail}",
            $"Não foi possível ler o arquivo da fonte: {detail}",
            $"Could not read the font file: {detail}");

        /// <summary>
        /// pt-PT calls this printer setting acerto and pt-BR ajuste; the English says offset.
        /// </summary>
        public static string PrinterOffsetNotSaved(string detail) => T(
            $"Não foi possível guardar o acerto da impressora: {detail}",
            $"Não foi possível salvar o ajuste da impressora: {detail}",
            $"Could not save the printer offset: {detail}");

        /// <summary>
        /// Refers to the printer's command language, not the display language chosen by Use and
        /// Scope. The Portuguese says linguagem here, while UnknownLanguage says idioma for a
        /// display language.
        /// </summary>
        public static string PrinterLanguageNotSaved(string detail) => T(
            $"Não foi possível guardar a linguagem da impressora: {detail}",
            $"Não foi possível salvar a linguagem da impressora: {detail}",
            $"Could not save the printer language: {detail}");

        /// <summary>
        /// A fixed sentence with no parameter, so it cannot name which printer language was
        /// unknown.
        /// </summary>
        public static string PrinterLanguageUnknown => T(
            "Linguagem de impressora desconhecida.",
            "Linguagem de impressora desconhecida.",
            "Unknown printer language.");

        /// <summary>
        /// Starts with a lowercase letter in all three wordings, unlike most texts here, and names
        /// desktop.json literally.
        /// </summary>
        public static string SettingsFileInvalid => T(
            "o ficheiro desktop.json não é válido.",
            "o arquivo desktop.json não é válido.",
            "the desktop.json file is not valid.");

        /// <summary>
        /// Same text in both Portuguese variants.
        /// </summary>
        public static string NoUpdateReady => T(
            "Não há nenhuma atualização pronta.",
            "Não há nenhuma atualização pronta.",
            "There is no update ready.");

        /// <summary>
        /// pt-PT says registo and pt-BR log for the log, the same split UnexpectedError makes.
        /// </summary>
        public static string LogMessageInvalid => T(
            "Mensagem do registo inválida.",
            "Mensagem do log inválida.",
            "Invalid log message.");

        /// <summary>
        /// pt-PT "em falta" against pt-BR "ausente", the pair also used by DataMissing and
        /// ContentMissing.
        /// </summary>
        public static string DocumentMissing => T(
            "Documento em falta.",
            "Documento ausente.",
            "Document missing.");

        /// <summary>
        /// The variants differ slightly in meaning: pt-BR says the printer was not given ("não
        /// informada"), while pt-PT says it is missing.
        /// </summary>
        public static string PrinterMissing => T(
            "Impressora em falta.",
            "Impressora não informada.",
            "Printer missing.");

        /// <summary>
        /// Same pairing as DocumentMissing: "em falta" in pt-PT, "ausentes" in pt-BR.
        /// </summary>
        public static string DataMissing => T(
            "Dados em falta.",
            "Dados ausentes.",
            "Data missing.");

        // Printing
        public static string PrinterUnavailable(string printer) => T(
            $"A impressora {printer} não está disponível.",
            $"A impressora {printer} não está disponível.",
            $"The printer {printer} is not available.");

        /// <summary>
        /// Carries no detail of its own, so it reads the same whatever made the print fail.
        /// </summary>
        public static string PrintFailed => T(
            "A impressão falhou.",
            "A impressão falhou.",
            "Printing failed.");

        /// <summary>
        /// One of five timeout texts in this section (print job, PDF preparation, PDF generation,
        /// page image preparation, page image). Each names its own stage, and none states the time
        /// limit.
        /// </summary>
        public static string PrintTimeout => T(
            "A preparação da impressão demorou demasiado tempo.",
            "A preparação da impressão demorou demais.",
            "Preparing the print job took too long.");

        /// <summary>
        /// A fixed sentence, the same in both Portuguese variants.
        /// </summary>
        public static string PrintPageLoadFailed => T(
            "Não foi possível carregar a página de impressão.",
            "Não foi possível carregar a página de impressão.",
            "Could not load the print page.");

        /// <summary>
        /// Example: DrawError("E") gives "Error drawing the document: E" in English. No final
        /// period is added after the detail.
        /// </summary>
        public static string DrawError(string detail) => T(
            $"Erro ao desenhar o documento: {detail}",
            $"Erro ao desenhar o documento: {detail}",
            $"Error drawing the document: {detail}");

        /// <summary>
        /// Covers the preparation stage of a PDF; PdfTimeout covers its generation. pt-PT says
        /// "demasiado tempo" and pt-BR "demais".
        /// </summary>
        public static string PdfPrepareTimeout => T(
            "A preparação do PDF demorou demasiado tempo.",
            "A preparação do PDF demorou demais.",
            "Preparing the PDF took too long.");

        /// <summary>
        /// The generation stage, as opposed to PdfPrepareTimeout.
        /// </summary>
        public static string PdfTimeout => T(
            "A geração do PDF demorou demasiado tempo.",
            "A geração do PDF demorou demais.",
            "Generating the PDF took too long.");

        /// <summary>
        /// The raster texts refer to the page image. This one covers the preparation step, and
        /// RasterTimeout covers producing the image itself.
        /// </summary>
        public static string RasterPrepareTimeout => T(
            "A preparação da imagem da página demorou demasiado tempo.",
            "A preparação da imagem da página demorou demais.",
            "Preparing the page image took too long.");

        /// <summary>
        /// Second of the two page image timeouts, with the same Portuguese split as the others.
        /// </summary>
        public static string RasterTimeout => T(
            "A imagem da página demorou demasiado tempo.",
            "A imagem da página demorou demais.",
            "The page image took too long.");

        /// <summary>
        /// The 0 to 10 mm range is fixed text here, not a parameter, so the message does not change
        /// with any limit passed elsewhere.
        /// </summary>
        public static string BleedRange => T(
            "A sangria tem de estar entre 0 e 10 mm.",
            "A sangria deve estar entre 0 e 10 mm.",
            "The bleed must be between 0 and 10 mm.");

        /// <summary>
        /// The paper counterpart of PageSizeInvalid; the wording is the same in both Portuguese
        /// variants.
        /// </summary>
        public static string PaperSizeInvalid => T(
            "Dimensões do papel inválidas.",
            "Dimensões do papel inválidas.",
            "Invalid paper size.");

        /// <summary>
        /// Names both metafile formats, WMF and EMF. pt-PT says the image cannot be read, while
        /// pt-BR says it is not possible to read it.
        /// </summary>
        public static string MetafileInvalid => T(
            "A imagem WMF ou EMF não se consegue ler.",
            "Não é possível ler a imagem WMF ou EMF.",
            "The WMF or EMF image cannot be read.");

        // Batches of records
        public static string BatchInvalid => T(
            "Os registos do lote são inválidos.",
            "Os registros do lote são inválidos.",
            "The batch records are invalid.");

        /// <summary>
        /// A short phrase, the same in both Portuguese variants.
        /// </summary>
        public static string BatchPartInvalid => T(
            "Parte do lote inválida.",
            "Parte do lote inválida.",
            "Invalid batch part.");

        /// <summary>
        /// The 64 MB figure is part of the text in all three wordings. FileTooLarge,
        /// DocumentTooLarge and PageImageTooLarge state the same figure the same way.
        /// </summary>
        public static string PdfTooLarge => T(
            "O PDF é demasiado grande (máximo 64 MB).",
            "O PDF é grande demais (máximo 64 MB).",
            "The PDF is too large (maximum 64 MB).");

        /// <summary>
        /// Refers to a PDF that was generated, not one the user chose; NotPdf covers content that
        /// is not a PDF at all.
        /// </summary>
        public static string PdfInvalid => T(
            "O PDF gerado é inválido.",
            "O PDF gerado é inválido.",
            "The generated PDF is invalid.");

        /// <summary>
        /// Same text in both Portuguese variants.
        /// </summary>
        public static string NoPages => T(
            "O documento não tem páginas.",
            "O documento não tem páginas.",
            "The document has no pages.");

        /// <summary>
        /// Unlike DocumentTooLarge, this one states no limit.
        /// </summary>
        public static string DocumentTooBig => T(
            "O documento é demasiado grande.",
            "O documento é grande demais.",
            "The document is too large.");

        /// <summary>
        /// The page counterpart of PaperSizeInvalid.
        /// </summary>
        public static string PageSizeInvalid => T(
            "Dimensões de página inválidas.",
            "Dimensões de página inválidas.",
            "Invalid page size.");

        /// <summary>
        /// Lists the accepted resolutions in words only. The numbers 203, 300 and 600 are not taken
        /// from any value passed in.
        /// </summary>
        public static string DpiInvalid => T(
            "Resolução inválida: use 203, 300 ou 600 dpi.",
            "Resolução inválida: use 203, 300 ou 600 dpi.",
            "Invalid resolution: use 203, 300 or 600 dpi.");

        /// <summary>
        /// Same message as PageNumberMissing, without a page number.
        /// </summary>
        public static string PageMissing => T(
            "Página inexistente.",
            "Página inexistente.",
            "The page does not exist.");

        /// <summary>
        /// Takes a long, so large page numbers fit. Example: PageNumberMissing(7) gives "Page 7
        /// does not exist." in English.
        /// </summary>
        public static string PageNumberMissing(long page) => T(
            $"Página {page} inexistente.",
            $"Página {page} inexistente.",
            $"Page {page} does not exist.");

        /// <summary>
        /// pt-PT says esconder and pt-BR ocultar for hide.
        /// </summary>
        public static string HideIdsInvalid => T(
            "Elementos a esconder inválidos.",
            "Elementos a ocultar inválidos.",
            "Invalid elements to hide.");

        /// <summary>
        /// Example: PageTooLargeForDpi(600) gives "The page is too large for 600 dpi." in English.
        /// </summary>
        public static string PageTooLargeForDpi(int dpi) => T(
            $"A página é demasiado grande para {dpi} dpi.",
            $"A página é grande demais para {dpi} dpi.",
            $"The page is too large for {dpi} dpi.");

        /// <summary>
        /// Carries the same 64 MB figure as PdfTooLarge.
        /// </summary>
        public static string PageImageTooLarge => T(
            "A imagem da página é demasiado grande (máximo 64 MB).",
            "A imagem da página é grande demais (máximo 64 MB).",
            "The page image is too large (maximum 64 MB).");

        /// <summary>
        /// A fixed sentence with no detail, the same in both Portuguese variants.
        /// </summary>
        public static string PageNotDrawn => T(
            "Não foi possível desenhar a página.",
            "Não foi possível desenhar a página.",
            "Could not draw the page.");

        /// <summary>
        /// Refers to the produced page image, as opposed to PageImageTooLarge.
        /// </summary>
        public static string PageImageInvalid => T(
            "A imagem da página é inválida.",
            "A imagem da página é inválida.",
            "The page image is invalid.");

        // Printer state
        public static string PrinterOffline => T(
            "Impressora desligada ou inacessível.",
            "Impressora desligada ou inacessível.",
            "Printer offline or unreachable.");

        /// <summary>
        /// The printer state texts are short, full sentences ending in a period. pt-BR says pausada
        /// where pt-PT says "em pausa".
        /// </summary>
        public static string QueuePaused => T(
            "Fila de impressão em pausa.",
            "Fila de impressão pausada.",
            "Print queue paused.");

        /// <summary>
        /// Same words in all three languages apart from English.
        /// </summary>
        public static string OutOfPaper => T(
            "Sem papel.",
            "Sem papel.",
            "Out of paper.");

        /// <summary>
        /// The two Portuguese variants use different words for a jam: encravado and atolado.
        /// </summary>
        public static string PaperJammed => T(
            "Papel encravado.",
            "Papel atolado.",
            "Paper jam.");

        /// <summary>
        /// The Portuguese "tampa" and the English "cover" both name the printer's cover.
        /// </summary>
        public static string DoorOpen => T(
            "Tampa aberta.",
            "Tampa aberta.",
            "Cover open.");

        /// <summary>
        /// Refers to the printer's memory, although the words themselves do not mention the
        /// printer.
        /// </summary>
        public static string PrinterOutOfMemory => T(
            "Sem memória.",
            "Sem memória.",
            "Out of memory.");

        /// <summary>
        /// For a fault the printer reports, as opposed to PrinterStateUnknown, where the state
        /// itself could not be obtained.
        /// </summary>
        public static string PrinterError => T(
            "A impressora indica um erro.",
            "A impressora indica um erro.",
            "The printer reports an error.");

        /// <summary>
        /// The state could not be read at all, so this text says nothing about whether the printer
        /// works.
        /// </summary>
        public static string PrinterStateUnknown => T(
            "Não foi possível obter o estado da impressora.",
            "Não foi possível obter o estado da impressora.",
            "Could not get the printer status.");

        // Raw printing
        public static string PrinterNotInstalled(string printer) => T(
            $"A impressora {printer} não está instalada neste computador.",
            $"A impressora {printer} não está instalada neste computador.",
            $"The printer {printer} is not installed on this computer.");

        /// <summary>
        /// The raw printing texts take the printer name first and a detail second, with the detail
        /// in parentheses at the end. Example: RawOpenFailed("P", "5") gives "Could not open the
        /// printer P (5)." in English.
        /// </summary>
        public static string RawOpenFailed(string printer, string detail) => T(
            $"Não foi possível abrir a impressora {printer} ({detail}).",
            $"Não foi possível abrir a impressora {printer} ({detail}).",
            $"Could not open the printer {printer} ({detail}).");

        /// <summary>
        /// Same argument order as RawOpenFailed: printer, then detail.
        /// </summary>
        public static string RawRefused(string printer, string detail) => T(
            $"A impressora {printer} recusou o trabalho ({detail}).",
            $"A impressora {printer} recusou o trabalho ({detail}).",
            $"The printer {printer} refused the job ({detail}).");

        /// <summary>
        /// pt-PT "Falha a enviar" and pt-BR "Falha ao enviar" differ only in the preposition.
        /// </summary>
        public static string RawSendFailed(string printer, string detail) => T(
            $"Falha a enviar para {printer} ({detail}).",
            $"Falha ao enviar para {printer} ({detail}).",
            $"Failed to send to {printer} ({detail}).");

        /// <summary>
        /// The name and the detail are separated by a colon, and nothing closes the sentence.
        /// </summary>
        public static string OpenFailed(string name, string detail) => T(
            $"Não foi possível abrir {name}: {detail}",
            $"Não foi possível abrir {name}: {detail}",
            $"Could not open {name}: {detail}");

        // A recent that names a file or folder that used to be there but is no longer
        public static string RecentUnavailable(string name) => T(
            $"Não foi possível abrir {name}: o ficheiro já não existe ou a pasta está inacessível.",
            $"Não foi possível abrir {name}: o arquivo não existe mais ou a pasta está inacessível.",
            $"Could not open {name}: the file no longer exists or the folder is not accessible.");

        /// <summary>
        /// pt-PT ficheiro against pt-BR arquivo, as elsewhere for file.
        /// </summary>
        public static string NotInRecents => T(
            "Este ficheiro não está na lista de recentes.",
            "Este arquivo não está na lista de recentes.",
            "This file is not in the recent files list.");

        // Opening and saving files
        public static string DropDocument => T(
            "Largue um documento .tix (ou um .pub, ZPL ou PDF para importar).",
            "Solte um documento .tix (ou um .pub, ZPL ou PDF para importar).",
            "Drop a .tix document (or a .pub, ZPL or PDF file to import).");

        /// <summary>
        /// Speaks of a file; DocumentTooLarge below says the same about a document, with the same
        /// 64 MB figure.
        /// </summary>
        public static string FileTooLarge => T(
            "O ficheiro é demasiado grande (máximo 64 MB).",
            "O arquivo é grande demais (máximo 64 MB).",
            "The file is too large (maximum 64 MB).");

        /// <summary>
        /// Same figure as FileTooLarge; this one names a document.
        /// </summary>
        public static string DocumentTooLarge => T(
            "O documento é demasiado grande (máximo 64 MB).",
            "O documento é grande demais (máximo 64 MB).",
            "The document is too large (maximum 64 MB).");

        /// <summary>
        /// Takes the folder and the detail; the detail sits in parentheses mid-sentence. Example in
        /// English with "F" and "D": "Could not save to F: the folder is not accessible (D). The
        /// document is still open, with your changes: try again or use Save as."
        /// </summary>
        public static string SaveFolderUnavailable(string folder, string detail) => T(
            $"Não foi possível guardar em {folder}: a pasta não está acessível ({detail}). O documento continua aberto, com as alterações: tente outra vez ou use Guardar como.",
            $"Não foi possível salvar em {folder}: a pasta não está acessível ({detail}). O documento continua aberto, com as alterações: tente novamente ou use Salvar como.",
            $"Could not save to {folder}: the folder is not accessible ({detail}). The document is still open, with your changes: try again or use Save as.");

        /// <summary>
        /// Names the save-as command in each language's wording: Guardar como in pt-PT, Salvar como
        /// in pt-BR.
        /// </summary>
        public static string ReadOnlyFile => T(
            "O ficheiro é só de leitura. Use Guardar como.",
            "O arquivo é somente leitura. Use Salvar como.",
            "The file is read-only. Use Save as.");

        // Command line printing
        public static string JobUnknownOption(string option) => T(
            $"Opção desconhecida: {option}. Uso: Fenvaza.exe --print documento.tix [--records registos.csv] [--printer \"nome\"] [--copies N] [--quantity N] [--pdf saida.pdf]. Fenvaza.exe --help mostra todos os parâmetros.",
            $"Opção desconhecida: {option}. Uso: Fenvaza.exe --print documento.tix [--records registros.csv] [--printer \"nome\"] [--copies N] [--quantity N] [--pdf saida.pdf]. Fenvaza.exe --help mostra todos os parâmetros.",
            $"Unknown option: {option}. Usage: Fenvaza.exe --print document.tix [--records records.csv] [--printer \"name\"] [--copies N] [--quantity N] [--pdf output.pdf]. Fenvaza.exe --help shows all the parameters.");

        /// <summary>
        /// Built from concatenated string pieces. Only the first piece of each wording is
        /// interpolated, so the version appears once and braces in later pieces would print
        /// literally. The option columns are padded with spaces to line up in a console. A new or
        /// renamed option must keep that padding, and all three wordings should list the same
        /// options and exit codes in the same order.
        /// </summary>
        public static string CommandLineHelp(string version) => T(
            $"Fenvaza {version}: imprimir pela linha de comandos\n\n" +
            "Fenvaza.exe --print documento.tix [opções]\n" +
            "Fenvaza.exe --print lote.tixbat [--printer \"nome\"] [--resume] [--silent]\n\n" +
            "  -p, --print <documento.tix>  o documento a imprimir (ou o lote de documentos .tixbat)\n" +
            "  -r, --records <ficheiro>     os registos, em CSV, TXT, JSON, XML ou Excel (.xlsx), em vez dos do documento\n" +
            "  -d, --printer <nome>         a impressora (sem ela, a prevista no documento ou a predefinida do Windows)\n" +
            "  -c, --copies <n>             as cópias de cada etiqueta (1 a 999)\n" +
            "  -q, --quantity <n>           etiquetas com números seguidos, sem registos (1 a 999)\n" +
            "  -o, --pdf <saida.pdf>        grava o PDF em vez de imprimir\n" +
            "      --result <ficheiro>      grava a mensagem do fim neste ficheiro\n" +
            "      --resume                 num lote: continua onde parou da última vez\n" +
            "  -s, --silent                 num lote: sem a notificação do Windows no fim\n" +
            "  -h, --help                   mostra esta ajuda\n\n" +
            "Num lote, cada documento tem os registos, a impressora, as cópias e a quantidade; --printer fica para os\n" +
            "documentos sem impressora. Tudo é verificado antes do primeiro e uma falha a meio pára o lote.\n\n" +
            "Arranque:\n" +
            "      --operator               abre no modo operador\n" +
            "      --tray                   arranca escondido, com o ícone na área de notificação\n" +
            "      --updates-folder <pasta> procura as atualizações nesta pasta partilhada\n" +
            "      --install, --uninstall   instala ou remove o Fenvaza (com -s, --silent, sem perguntas)\n\n" +
            "Códigos de saída: 0 correu bem, 1 a impressão falhou, 2 argumentos inválidos, 3 sem licença,\n" +
            "4 o documento ou os registos não se leem, 5 problemas nos dados, 6 nada a continuar (--resume).\n" +
            "--install: 10 esta versão já está instalada, 11 falta o WebView2 Runtime, 12 recusado como SYSTEM, 13 já há uma\n" +
            "versão mais recente. --uninstall: 14 ficaram pastas por apagar (um Fenvaza aberto?).\n" +
            "Os nomes em português das versões anteriores (--imprimir, --registos, --impressora...) continuam a funcionar.",
            $"Fenvaza {version}: imprimir pela linha de comando\n\n" +
            "Fenvaza.exe --print documento.tix [opções]\n" +
            "Fenvaza.exe --print lote.tixbat [--printer \"nome\"] [--resume] [--silent]\n\n" +
            "  -p, --print <documento.tix>  o documento a imprimir (ou o lote de documentos .tixbat)\n" +
            "  -r, --records <arquivo>      os registros, em CSV, TXT, JSON, XML ou Excel (.xlsx), em vez dos do documento\n" +
            "  -d, --printer <nome>         a impressora (sem ela, a prevista no documento ou a padrão do Windows)\n" +
            "  -c, --copies <n>             as cópias de cada etiqueta (1 a 999)\n" +
            "  -q, --quantity <n>           etiquetas com números sequenciais, sem registros (1 a 999)\n" +
            "  -o, --pdf <saida.pdf>        salva o PDF em vez de imprimir\n" +
            "      --result <arquivo>       salva a mensagem do fim neste arquivo\n" +
            "      --resume                 em um lote: continua de onde parou da última vez\n" +
            "  -s, --silent                 em um lote: sem a notificação do Windows no fim\n" +
            "  -h, --help                   mostra esta ajuda\n\n" +
            "Em um lote, cada documento tem os registros, a impressora, as cópias e a quantidade; --printer fica para os\n" +
            "documentos sem impressora. Tudo é verificado antes do primeiro e uma falha no meio para o lote.\n\n" +
            "Inicialização:\n" +
            "      --operator               abre no modo operador\n" +
            "      --tray                   inicia oculto, com o ícone na área de notificação\n" +
            "      --updates-folder <pasta> procura as atualizações nesta pasta compartilhada\n" +
            "      --install, --uninstall   instala ou remove o Fenvaza (com -s, --silent, sem perguntas)\n\n" +
            "Códigos de saída: 0 deu certo, 1 a impressão falhou, 2 argumentos inválidos, 3 sem licença,\n" +
            "4 o documento ou os registros não podem ser lidos, 5 problemas nos dados, 6 nada a continuar (--resume).\n" +
            "--install: 10 esta versão já está instalada, 11 falta o WebView2 Runtime, 12 recusado como SYSTEM, 13 já há uma\n" +
            "versão mais recente. --uninstall: 14 ficaram pastas por apagar (um Fenvaza aberto?).\n" +
            "Os nomes em português das versões anteriores (--imprimir, --registros, --impressora...) continuam funcionando.",
            $"Fenvaza {version}: printing from the command line\n\n" +
            "Fenvaza.exe --print document.tix [options]\n" +
            "Fenvaza.exe --print batch.tixbat [--printer \"name\"] [--resume] [--silent]\n\n" +
            "  -p, --print <document.tix>   the document to print (or the .tixbat document batch)\n" +
            "  -r, --records <file>         the records, in CSV, TXT, JSON, XML or Excel (.xlsx), instead of the document's\n" +
            "  -d, --printer <name>         the printer (without it, the one set in the document or the Windows default)\n" +
            "  -c, --copies <n>             the copies of each label (1 to 999)\n" +
            "  -q, --quantity <n>           labels with consecutive numbers, without records (1 to 999)\n" +
            "  -o, --pdf <output.pdf>       saves the PDF instead of printing\n" +
            "      --result <file>          saves the final message in this file\n" +
            "      --resume                 in a batch: continues where it stopped last time\n" +
            "  -s, --silent                 in a batch: no Windows notification at the end\n" +
            "  -h, --help                   shows this help\n\n" +
            "In a batch, each document has its records, printer, copies and quantity; --printer is for the documents\n" +
            "without a printer. Everything is checked before the first one and a failure halfway stops the batch.\n\n" +
            "Startup:\n" +
            "      --operator               opens in operator mode\n" +
            "      --tray                   starts hidden, with the icon in the notification area\n" +
            "      --updates-folder <dir>   looks for updates in this shared folder\n" +
            "      --install, --uninstall   installs or removes Fenvaza (with -s, --silent, without questions)\n\n" +
            "Exit codes: 0 success, 1 printing failed, 2 invalid arguments, 3 no license,\n" +
            "4 the document or the records cannot be read, 5 problems in the data, 6 nothing to continue (--resume).\n" +
            "--install: 10 this version is already installed, 11 the WebView2 Runtime is missing, 12 refused as SYSTEM, 13 a newer\n" +
            "version is already installed. --uninstall: 14 some folders were left behind (is Fenvaza open?).\n" +
            "The Portuguese names of earlier versions (--imprimir, --registos, --copias...) still work.");

        /// <summary>
        /// Example: JobMissingValue("--copies") gives "The value of --copies is missing." in
        /// English.
        /// </summary>
        public static string JobMissingValue(string option) => T(
            $"Falta o valor de {option}.",
            $"Falta o valor de {option}.",
            $"The value of {option} is missing.");

        /// <summary>
        /// The option name is inserted as given, in the same place in all three wordings.
        /// </summary>
        public static string JobRepeatedOption(string option) => T(
            $"A opção {option} aparece mais de uma vez.",
            $"A opção {option} aparece mais de uma vez.",
            $"The option {option} appears more than once.");

        /// <summary>
        /// The name comes first in every wording, so the sentence begins with whatever the caller
        /// passes.
        /// </summary>
        public static string JobNotDocument(string name) => T(
            $"{name} não é um documento Fenvaza (.tix).",
            $"{name} não é um documento Fenvaza (.tix).",
            $"{name} is not an Fenvaza document (.tix).");

        /// <summary>
        /// The accepted kinds are fixed text; the file name comes last, after a colon, followed by
        /// a period.
        /// </summary>
        public static string JobRecordsKind(string name) => T(
            $"Os registos têm de vir num ficheiro CSV, JSON, XML ou Excel (.xlsx): {name}.",
            $"Os registros precisam vir em um arquivo CSV, JSON, XML ou Excel (.xlsx): {name}.",
            $"The records must come in a CSV, JSON, XML or Excel (.xlsx) file: {name}.");

        /// <summary>
        /// The lower bound 1 is fixed text; only the upper bound is passed. Example:
        /// JobCount("--copies", 999) gives "--copies must be a whole number from 1 to 999." in
        /// English.
        /// </summary>
        public static string JobCount(string option, int max) => T(
            $"{option} tem de ser um número inteiro de 1 a {max}.",
            $"{option} precisa ser um número inteiro de 1 a {max}.",
            $"{option} must be a whole number from 1 to {max}.");

        /// <summary>
        /// Points the user to the quantity column when records are present, in all three wordings.
        /// </summary>
        public static string JobQuantityWithRecords => T(
            "--quantity é só para documentos sem registos (com registos, use a coluna da quantidade).",
            "--quantity é só para documentos sem registros (com registros, use a coluna da quantidade).",
            "--quantity is only for documents without records (with records, use the quantity column).");

        /// <summary>
        /// pt-PT writes carateres and pt-BR caracteres. The option and the rejected path are
        /// inserted in that order.
        /// </summary>
        public static string JobPathInvalid(string option, string path) => T(
            $"O caminho de {option} tem carateres que o Windows não aceita: {path}.",
            $"O caminho de {option} tem caracteres que o Windows não aceita: {path}.",
            $"The path for {option} has characters that Windows does not accept: {path}.");

        /// <summary>
        /// States both conditions a PDF path must meet: the .pdf extension and an existing folder.
        /// </summary>
        public static string JobPdfPath(string path) => T(
            $"O PDF tem de ter a extensão .pdf, numa pasta que exista: {path}.",
            $"O PDF precisa ter a extensão .pdf, em uma pasta que exista: {path}.",
            $"The PDF must have the .pdf extension, in a folder that exists: {path}.");

        /// <summary>
        /// The refused option goes at the end of the sentence. In pt-PT, the batch is introduced
        /// with "Num lote" and in pt-BR with "Em um lote".
        /// </summary>
        public static string JobBatchOption(string option) => T(
            $"Num lote (.tixbat), cada documento tem os registos, as cópias e a quantidade: {option} não serve aqui.",
            $"Em um lote (.tixbat), cada documento tem os registros, as cópias e a quantidade: {option} não serve aqui.",
            $"In a batch (.tixbat), each document has its records, copies and quantity: {option} does not apply.");

        /// <summary>
        /// Same text in both Portuguese variants, since only --resume and .tixbat are named.
        /// </summary>
        public static string JobResumeNotBatch => T(
            "--resume é só para lotes de documentos (.tixbat).",
            "--resume é só para lotes de documentos (.tixbat).",
            "--resume is only for document batches (.tixbat).");

        /// <summary>
        /// Takes the batch name and gives both reasons a resume finds nothing: the batch did not
        /// stop halfway, or it changed since it stopped. It adds that a run without --resume starts
        /// from the beginning.
        /// </summary>
        public static string JobNothingToResume(string name) => T(
            $"Nada foi impresso: o lote {name} não parou a meio (ou mudou desde que parou). Sem --resume, imprime-se do início.",
            $"Nada foi impresso: o lote {name} não parou no meio (ou mudou desde que parou). Sem --resume, imprime do início.",
            $"Nothing was printed: the batch {name} did not stop halfway (or it changed since it stopped). Without --resume, it prints from the start.");

        /// <summary>
        /// Same text in both Portuguese variants.
        /// </summary>
        public static string JobPdfAndPrinter => T(
            "Escolha --printer ou --pdf, não os dois.",
            "Escolha --printer ou --pdf, não os dois.",
            "Choose --printer or --pdf, not both.");

        /// <summary>
        /// The reason is shown inside parentheses. The text points to the license under Help and
        /// information, with the same Portuguese in both variants.
        /// </summary>
        public static string JobNoLicense(string reason) => T(
            $"A impressão pela linha de comandos precisa de uma licença válida neste computador ({reason}). Abra o Fenvaza e veja a licença em Ajuda e informação.",
            $"A impressão pela linha de comandos precisa de uma licença válida neste computador ({reason}). Abra o Fenvaza e veja a licença em Ajuda e informação.",
            $"Printing from the command line needs a valid license on this computer ({reason}). Open Fenvaza and check the license under Help and information.");

        /// <summary>
        /// About a job that ran out of time, unlike JobStopped (the program closed) and JobNoReply
        /// (no answer from the open instance).
        /// </summary>
        public static string JobTimeout => T(
            "O trabalho de impressão não terminou a tempo.",
            "O trabalho de impressão não terminou a tempo.",
            "The print job did not finish in time.");

        /// <summary>
        /// pt-PT "acabar" against pt-BR "terminar".
        /// </summary>
        public static string JobStopped => T(
            "O Fenvaza fechou antes de acabar o trabalho de impressão.",
            "O Fenvaza fechou antes de terminar o trabalho de impressão.",
            "Fenvaza closed before the print job finished.");

        /// <summary>
        /// Tells the user to close the open instance and retry.
        /// </summary>
        public static string JobNoReply => T(
            "O Fenvaza aberto não respondeu a tempo ao trabalho de impressão. Feche-o e tente outra vez.",
            "O Fenvaza aberto não respondeu a tempo ao trabalho de impressão. Feche-o e tente novamente.",
            "The open Fenvaza did not answer the print job in time. Close it and try again.");

        /// <summary>
        /// pt-PT "Gestor de tarefas" and pt-BR "Gerenciador de Tarefas" are the names each variant
        /// uses for the Windows tool.
        /// </summary>
        public static string AlreadyOpenNoReply => T(
            "O Fenvaza já está aberto, mas não respondeu. Feche-o (se for preciso, no Gestor de tarefas) e abra-o outra vez.",
            "O Fenvaza já está aberto, mas não respondeu. Feche-o (se for preciso, no Gerenciador de Tarefas) e abra-o novamente.",
            "Fenvaza is already open but did not respond. Close it (in Task Manager if needed) and open it again.");

        /// <summary>
        /// The document name is followed by a period in all three wordings.
        /// </summary>
        public static string JobReceived(string document) => T(
            $"Trabalho da linha de comandos recebido pelo Fenvaza aberto: {document}.",
            $"Trabalho da linha de comando recebido pelo Fenvaza aberto: {document}.",
            $"Command line job received by the open Fenvaza: {document}.");

        /// <summary>
        /// Ends with the detail followed by a period, unlike several detail texts above that stop
        /// at the detail.
        /// </summary>
        public static string JobEditorFailed(string detail) => T(
            $"O motor do editor falhou durante o trabalho: {detail}.",
            $"O motor do editor falhou durante o trabalho: {detail}.",
            $"The editor engine failed during the job: {detail}.");

        // The print history
        public static string HistoryInvalid => T(
            "A impressão a guardar no histórico é inválida.",
            "A impressão a salvar no histórico é inválida.",
            "The print to save in the history is invalid.");

        /// <summary>
        /// pt-PT "definições" and pt-BR "configurações" for settings; the detail ends the sentence
        /// with no period.
        /// </summary>
        public static string HistorySettingsNotSaved(string detail) => T(
            $"Não foi possível guardar as definições do histórico: {detail}",
            $"Não foi possível salvar as configurações do histórico: {detail}",
            $"Could not save the history settings: {detail}");

        /// <summary>
        /// The detail is followed by a period, unlike HistorySettingsNotSaved.
        /// </summary>
        public static string HistoryNotSaved(string detail) => T(
            $"Não foi possível guardar a impressão no histórico: {detail}.",
            $"Não foi possível salvar a impressão no histórico: {detail}.",
            $"Could not save the print in the history: {detail}.");

        /// <summary>
        /// pt-PT "já não" and pt-BR "não ... mais" for "no longer", the same pair used in
        /// RecentUnavailable and FontNotFound.
        /// </summary>
        public static string HistoryMissing => T(
            "Esta impressão já não está no histórico.",
            "Esta impressão não está mais no histórico.",
            "This print is no longer in the history.");

        // The operator mode
        public static string OperatorPasswordShort(int min) => T(
            $"A palavra-passe tem de ter pelo menos {min} caracteres.",
            $"A senha precisa ter pelo menos {min} caracteres.",
            $"The password must have at least {min} characters.");

        /// <summary>
        /// pt-PT guardar against pt-BR salvar, with the detail followed by a period.
        /// </summary>
        public static string OperatorNotSaved(string detail) => T(
            $"Não foi possível guardar o modo operador: {detail}.",
            $"Não foi possível salvar o modo operador: {detail}.",
            $"Could not save operator mode: {detail}.");

        /// <summary>
        /// pt-PT palavra-passe and pt-BR senha for the password, as in the other operator texts.
        /// </summary>
        public static string OperatorWrongPassword => T(
            "A palavra-passe não está certa.",
            "A senha não está correta.",
            "The password is not correct.");

        /// <summary>
        /// Folder first, then detail, separated by a colon.
        /// </summary>
        public static string OperatorFolderUnavailable(string folder, string detail) => T(
            $"Não foi possível ler a pasta {folder}: {detail}.",
            $"Não foi possível ler a pasta {folder}: {detail}.",
            $"Could not read the folder {folder}: {detail}.");

        /// <summary>
        /// pt-PT "ligado" and pt-BR "ativo"; the English says the mode is not on.
        /// </summary>
        public static string OperatorNotActive => T(
            "O modo operador não está ligado.",
            "O modo operador não está ativo.",
            "Operator mode is not on.");

        /// <summary>
        /// Same text in both Portuguese variants.
        /// </summary>
        public static string OperatorDocumentNotInFolder => T(
            "Este documento não está na pasta do modo operador.",
            "Este documento não está na pasta do modo operador.",
            "This document is not in the operator mode folder.");

        /// <summary>
        /// Tells the user to leave operator mode to update, or to use the company's own deployment.
        /// </summary>
        public static string OperatorNoUpdate => T(
            "No modo operador as atualizações estão desativadas. Saia do modo operador (com a palavra-passe) para atualizar, ou use a distribuição da empresa.",
            "No modo operador as atualizações estão desativadas. Saia do modo operador (com a senha) para atualizar, ou use a distribuição da empresa.",
            "Updates are disabled in operator mode. Exit operator mode (with the password) to update, or use your company's deployment.");

        // Policies set by the organization
        public static string PolicyNoUpdate => T(
            "As atualizações estão desativadas pela sua organização.",
            "As atualizações estão desativadas pela sua organização.",
            "Updates are turned off by your organization.");

        /// <summary>
        /// The organization policy texts share the closing phrase "by your organization" and take
        /// no parameter.
        /// </summary>
        public static string PolicyNoWebSources => T(
            "As origens de dados web estão desativadas pela sua organização.",
            "As origens de dados web estão desativadas pela sua organização.",
            "Web data sources are turned off by your organization.");

        /// <summary>
        /// pt-PT "bases de dados" against pt-BR "bancos de dados", with the matching agreement of
        /// the verb.
        /// </summary>
        public static string PolicyNoDatabaseSources => T(
            "As bases de dados como origem de dados estão desativadas pela sua organização.",
            "Os bancos de dados como origem de dados estão desativados pela sua organização.",
            "Databases as data sources are turned off by your organization.");

        /// <summary>
        /// The text says the startup choice is fixed; it does not say on or off.
        /// </summary>
        public static string PolicyNoAutoStart => T(
            "O arranque com o Windows está fixado pela sua organização.",
            "A inicialização com o Windows está fixada pela sua organização.",
            "Starting with Windows is set by your organization.");

        /// <summary>
        /// Same text in both Portuguese variants.
        /// </summary>
        public static string PolicyNoReport => T(
            "O envio de relatórios de erros está desativado pela sua organização.",
            "O envio de relatórios de erros está desativado pela sua organização.",
            "Sending error reports is turned off by your organization.");

        /// <summary>
        /// Back to operator texts: saving documents is not allowed in that mode.
        /// </summary>
        public static string OperatorNoSave => T(
            "No modo operador não se gravam documentos.",
            "No modo operador não se salvam documentos.",
            "Documents are not saved in operator mode.");

        /// <summary>
        /// A catch-all refusal with no detail, the same in both Portuguese variants.
        /// </summary>
        public static string OperatorRequestRefused => T(
            "Isto não está disponível no modo operador.",
            "Isto não está disponível no modo operador.",
            "This is not available in operator mode.");

        /// <summary>
        /// The wait is passed in seconds and printed as "{seconds} s". Example:
        /// OperatorTooManyAttempts(30) gives "Too many attempts. Wait 30 s and try again." in
        /// English.
        /// </summary>
        public static string OperatorTooManyAttempts(int seconds) => T(
            $"Muitas tentativas. Espere {seconds} s e tente de novo.",
            $"Muitas tentativas. Aguarde {seconds} s e tente de novo.",
            $"Too many attempts. Wait {seconds} s and try again.");

        /// <summary>
        /// Names the file operador.json and the --operator option literally in all three wordings,
        /// and quotes the menu entry in each language.
        /// </summary>
        public static string OperatorNotDefined => T(
            "O modo operador não está definido neste computador (ou o ficheiro operador.json não se lê). Abra o Fenvaza sem a opção --operator e defina-o em \"Modo operador...\".",
            "O modo operador não está definido neste computador (ou o arquivo operador.json não pode ser lido). Abra o Fenvaza sem a opção --operator e defina-o em \"Modo operador...\".",
            "Operator mode is not set up on this computer (or operador.json cannot be read). Open Fenvaza without the --operator option and set it up in \"Operator mode...\".");

        /// <summary>
        /// Takes the path of the file that could not be read and lists possible causes: deleted,
        /// damaged or locked. It also says the editor is not opened in its place.
        /// </summary>
        public static string OperatorFileUnreadable(string path) => T(
            $"O modo operador não arrancou: o ficheiro {path} não se lê (apagado, estragado ou ocupado por outro programa). O editor não se abre por engano. Peça ao responsável pelo posto para o repor.",
            $"O modo operador não iniciou: o arquivo {path} não pode ser lido (apagado, corrompido ou ocupado por outro programa). O editor não é aberto por engano. Peça ao responsável pelo posto para restaurá-lo.",
            $"Operator mode did not start: the file {path} cannot be read (deleted, damaged or locked by another program). The editor is not opened by mistake. Ask the person in charge of this station to restore it.");

        /// <summary>
        /// The name goes inside escaped double quotes. The parentheses list the kinds of queues
        /// refused in operator mode.
        /// </summary>
        public static string OperatorPrinterRefused(string name) => T(
            $"No modo operador não se pode imprimir em \"{name}\" (filas virtuais, de PDF ou de ficheiro, ou fora da lista de impressoras do posto).",
            $"No modo operador não é possível imprimir em \"{name}\" (filas virtuais, de PDF ou de arquivo, ou fora da lista de impressoras do posto).",
            $"In operator mode you cannot print to \"{name}\" (virtual, PDF or file queues, or printers outside this station's list).");

        /// <summary>
        /// Names the --pdf option literally in all three wordings.
        /// </summary>
        public static string OperatorNoPdf => T(
            "No modo operador não se criam ficheiros PDF pela linha de comandos (--pdf).",
            "No modo operador não se criam arquivos PDF pela linha de comando (--pdf).",
            "In operator mode PDF files are not created from the command line (--pdf).");

        // The watched folders
        public static string WatchFolderMissing => T(
            "Escolha uma pasta que exista.",
            "Escolha uma pasta que exista.",
            "Choose a folder that exists.");

        /// <summary>
        /// pt-PT and pt-BR are the same here; only the English differs.
        /// </summary>
        public static string WatchDocumentMissing => T(
            "Escolha um documento Fenvaza (.tix) que exista.",
            "Escolha um documento Fenvaza (.tix) que exista.",
            "Choose an Fenvaza document (.tix) that exists.");

        /// <summary>
        /// Asks for both the folder and the document, chosen through the Windows dialogs.
        /// </summary>
        public static string WatchNotChosen => T(
            "Escolha a pasta e o documento nas janelas do Windows.",
            "Escolha a pasta e o documento nas janelas do Windows.",
            "Choose the folder and the document in the Windows dialogs.");

        /// <summary>
        /// Example: WatchTooMany(10) gives "At most 10 watched folders." in English. pt-PT says
        /// vigiadas and pt-BR monitoradas throughout the watch texts.
        /// </summary>
        public static string WatchTooMany(int max) => T(
            $"No máximo {max} pastas vigiadas.",
            $"No máximo {max} pastas monitoradas.",
            $"At most {max} watched folders.");

        /// <summary>
        /// The detail is followed by a period.
        /// </summary>
        public static string WatchNotSaved(string detail) => T(
            $"Não foi possível guardar as pastas vigiadas: {detail}.",
            $"Não foi possível salvar as pastas monitoradas: {detail}.",
            $"Could not save the watched folders: {detail}.");

        /// <summary>
        /// Example: WatchExitCode(2) gives "Exit code 2." in English. The code is printed as a
        /// plain number.
        /// </summary>
        public static string WatchExitCode(int code) => T(
            $"Código de saída {code}.",
            $"Código de saída {code}.",
            $"Exit code {code}.");

        /// <summary>
        /// Built with + rather than interpolation; the name starts the sentence. The quoted keys
        /// change with the language of the text: registos, registros or records.
        /// </summary>
        public static string WatchJsonInvalid(string name) => T(
            name + " não é um JSON válido: uma lista de registos ou um objeto com \"registos\" (e, se quiser, \"documento\" e \"impressora\").",
            name + " não é um JSON válido: uma lista de registros ou um objeto com \"registros\" (e, se quiser, \"documento\" e \"impressora\").",
            name + " is not valid JSON: a list of records or an object with \"records\" (and, optionally, \"document\" and \"printer\").");

        public static string WatchXmlInvalid(string name, string detail) => T(
            name + " não é um XML válido" + (detail.Length > 0 ? " (" + detail + ")" : "") + ".",
            name + " não é um XML válido" + (detail.Length > 0 ? " (" + detail + ")" : "") + ".",
            name + " is not valid XML" + (detail.Length > 0 ? " (" + detail + ")" : "") + ".");

        /// <summary>
        /// Describes the shape of XML that counts as having records: a repeated element under the
        /// root or inside a records element, with fields in attributes or elements.
        /// </summary>
        public static string WatchXmlNoRecords(string name) => T(
            name + " não tem registos: um elemento que se repete debaixo da raiz (ou dentro de \"registos\"), com os campos em atributos ou em elementos.",
            name + " não tem registros: um elemento que se repete abaixo da raiz (ou dentro de \"registros\"), com os campos em atributos ou em elementos.",
            name + " has no records: an element repeated under the root (or inside \"records\"), with the fields in attributes or elements.");

        public static string WatchXmlTooManyRecords(string name, int max) => T(
            $"{name} tem mais de {max - 2} registos.",
            $"{name} tem mais de {max - 2} registros.",
            $"{name} has more than {max - 2} records.");

        /// <summary>
        /// Joins the name into the sentence with +, so it appears without quotes.
        /// </summary>
        public static string WatchDocumentOutside(string name) => T(
            "O documento " + name + " não está na pasta vigiada nem é o documento dela.",
            "O documento " + name + " não está na pasta monitorada nem é o documento dela.",
            "The document " + name + " is not in the watched folder and is not its document.");

        /// <summary>
        /// Takes one string of names, already joined by the caller, and ends it with a period.
        /// </summary>
        public static string WatchBatchOutside(string names) => T(
            "O lote usa ficheiros fora da pasta vigiada: " + names + ".",
            "O lote usa arquivos fora da pasta monitorada: " + names + ".",
            "The batch uses files outside the watched folder: " + names + ".");

        /// <summary>
        /// Built with +, like the other watch texts that take a name.
        /// </summary>
        public static string WatchDocumentNotFound(string name) => T(
            "O documento " + name + " não existe (ou não é um .tix).",
            "O documento " + name + " não existe (ou não é um .tix).",
            "The document " + name + " does not exist (or is not a .tix).");

        /// <summary>
        /// The count adds "(and N more)" only when more is above 0; zero or negative values add
        /// nothing. Example in English with ("a.csv", "Printed", 2): "a.csv (and 2 more) was
        /// already printed but cannot be moved to the "Printed" folder: it will not be printed
        /// again." followed by the instruction.
        /// </summary>
        public static string WatchStuck(string name, string subfolder, int more) => T(
            name + (more > 0 ? $" (e mais {more})" : "") + " já foi impresso, mas não se consegue mudar para a pasta \"" + subfolder + "\": não se imprime outra vez. Resolva as permissões da pasta ou retire o ficheiro.",
            name + (more > 0 ? $" (e mais {more})" : "") + " já foi impresso, mas não se consegue mover para a pasta \"" + subfolder + "\": não se imprime de novo. Resolva as permissões da pasta ou retire o arquivo.",
            name + (more > 0 ? $" (and {more} more)" : "") + " was already printed but cannot be moved to the \"" + subfolder + "\" folder: it will not be printed again. Fix the folder permissions or remove the file.");

        /// <summary>
        /// A short dialog caption with no final period.
        /// </summary>
        public static string WatchChooseFolder => T(
            "Pasta a vigiar",
            "Pasta a monitorar",
            "Folder to watch");

        /// <summary>
        /// Mentions the watched folders; TrayStillRunning is the plainer form without them.
        /// </summary>
        public static string TrayStillWatching => T(
            "O Fenvaza continua a vigiar as pastas. Para sair, use o ícone na área de notificação.",
            "O Fenvaza continua monitorando as pastas. Para sair, use o ícone na área de notificação.",
            "Fenvaza keeps watching the folders. To exit, use the icon in the notification area.");

        /// <summary>
        /// All three wordings on one line; both Portuguese variants are the same.
        /// </summary>
        public static string TrayOpen => T(
            "Abrir o Fenvaza", "Abrir o Fenvaza", "Open Fenvaza");

        /// <summary>
        /// The parenthesized note warns that exiting stops the folder watching.
        /// </summary>
        public static string TrayExit => T(
            "Sair (deixa de vigiar as pastas)",
            "Sair (deixa de monitorar as pastas)",
            "Exit (stops watching the folders)");

        /// <summary>
        /// Caption naming the watched folders, with the usual vigiadas/monitoradas split.
        /// </summary>
        public static string TrayTitle => T(
            "Fenvaza: pastas vigiadas",
            "Fenvaza: pastas monitoradas",
            "Fenvaza: watched folders");

        /// <summary>
        /// Same text in both Portuguese variants.
        /// </summary>
        public static string TrayStillRunning => T(
            "O Fenvaza continua aberto na área de notificação. Para sair, use o ícone.",
            "O Fenvaza continua aberto na área de notificação. Para sair, use o ícone.",
            "Fenvaza stays open in the notification area. To exit, use the icon.");

        /// <summary>
        /// The plain exit item, without the watching note that TrayExit carries.
        /// </summary>
        public static string TrayExitPlain => T(
            "Sair", "Sair", "Exit");

        /// <summary>
        /// Returns the same fixed string in every language and does not go through T.
        /// </summary>
        public static string TrayTitlePlain => "Fenvaza";

        // The user settings
        public static string KeepInTrayNotSaved(string detail) => T(
            $"Não foi possível guardar a escolha da área de notificação: {detail}",
            $"Não foi possível salvar a escolha da área de notificação: {detail}",
            $"Could not save the notification area choice: {detail}");

        /// <summary>
        /// pt-PT "arranque" and pt-BR "inicialização" for starting with Windows.
        /// </summary>
        public static string AutoStartNotSaved(string detail) => T(
            $"Não foi possível mudar o arranque com o Windows: {detail}",
            $"Não foi possível mudar a inicialização com o Windows: {detail}",
            $"Could not change starting with Windows: {detail}");

        // The shared counters
        public static string CountersInvalid => T(
            "Os contadores do pedido são inválidos.",
            "Os contadores do pedido são inválidos.",
            "The counters in the request are invalid.");

        /// <summary>
        /// Takes the counter name and points to the Document panel to restart it.
        /// </summary>
        public static string CounterOverflow(string name) => T(
            $"O contador {name} passa do máximo nesta impressão. Recomece-o no painel Documento.",
            $"O contador {name} passa do máximo nesta impressão. Reinicie-o no painel Documento.",
            $"Counter {name} goes above the maximum in this print. Restart it in the Document panel.");

        /// <summary>
        /// The detail sits between two sentences, and the text ends by saying nothing was printed.
        /// </summary>
        public static string CountersUnavailable(string detail) => T(
            $"Não foi possível guardar os contadores ao lado do documento: {detail}. Nada foi impresso.",
            $"Não foi possível salvar os contadores ao lado do documento: {detail}. Nada foi impresso.",
            $"Could not save the counters next to the document: {detail}. Nothing was printed.");

        /// <summary>
        /// Takes the counters file name inside parentheses and explains why nothing was printed: to
        /// avoid repeating numbers.
        /// </summary>
        public static string CountersDamaged(string file) => T(
            $"O ficheiro dos contadores ({file}) está estragado. Para não repetir números, nada foi impresso: corrija-o ou apague-o e recomece os contadores no painel Documento.",
            $"O arquivo dos contadores ({file}) está corrompido. Para não repetir números, nada foi impresso: corrija-o ou apague-o e reinicie os contadores no painel Documento.",
            $"The counters file ({file}) is damaged. To avoid repeating numbers, nothing was printed: fix or delete it and restart the counters in the Document panel.");

        /// <summary>
        /// The 10 seconds is fixed text, not a parameter. pt-PT says "posto" and pt-BR
        /// "computador".
        /// </summary>
        public static string CountersLocked => T(
            "Outro posto está a reservar os números deste documento há mais de 10 segundos. Tente outra vez.",
            "Outro computador está reservando os números deste documento há mais de 10 segundos. Tente novamente.",
            "Another computer has been reserving this document's numbers for more than 10 seconds. Try again.");

        /// <summary>
        /// Asks the user to save the document so the counters continue between prints.
        /// </summary>
        public static string CountersNoDocument => T(
            "Grave o documento para os contadores continuarem de uma impressão para a seguinte.",
            "Salve o documento para os contadores continuarem de uma impressão para a seguinte.",
            "Save the document so the counters continue from one print to the next.");

        /// <summary>
        /// Names the save-as command in each language's wording.
        /// </summary>
        public static string NoWritePermission => T(
            "Sem permissão para gravar nesta pasta. Use Guardar como.",
            "Sem permissão para gravar nesta pasta. Use Salvar como.",
            "No permission to write to this folder. Use Save as.");

        // The file dialogs
        public static string OpenDialogTitle => T(
            "Abrir documento", "Abrir documento", "Open document");

        /// <summary>
        /// pt-PT ficheiro and pt-BR arquivo in the dialog title.
        /// </summary>
        public static string ImportDialogTitle => T(
            "Importar ficheiro do Publisher, ZPL ou PDF",
            "Importar arquivo do Publisher, ZPL ou PDF",
            "Import Publisher, ZPL or PDF file");

        /// <summary>
        /// Uses the file dialog filter format: description and pattern alternate, separated by |,
        /// and patterns within one entry are separated by ;. This one has two entries; the first
        /// matches .tix only and the second all six kinds. The patterns stay identical across the
        /// three wordings; only the descriptions are translated.
        /// </summary>
        public static string OpenFilter =>
            T("Documentos Fenvaza (*.tix)|*.tix|Todos os documentos (*.tix;*.pub;*.zpl;*.prn;*.pdf;*.json)|*.tix;*.pub;*.zpl;*.prn;*.pdf;*.json",
              "Documentos Fenvaza (*.tix)|*.tix|Todos os documentos (*.tix;*.pub;*.zpl;*.prn;*.pdf;*.json)|*.tix;*.pub;*.zpl;*.prn;*.pdf;*.json",
              "Fenvaza documents (*.tix)|*.tix|All documents (*.tix;*.pub;*.zpl;*.prn;*.pdf;*.json)|*.tix;*.pub;*.zpl;*.prn;*.pdf;*.json");

        /// <summary>
        /// Four entries: all importable kinds together, then .pub, ZPL (covering .zpl and .prn) and
        /// PDF on their own. Each description and pattern must stay paired, or the dialog would
        /// match the wrong files.
        /// </summary>
        public static string PublisherFilter =>
            T("Ficheiros do Publisher, ZPL e PDF (*.pub;*.zpl;*.prn;*.pdf)|*.pub;*.zpl;*.prn;*.pdf|Ficheiros do Publisher (*.pub)|*.pub|ZPL (*.zpl;*.prn)|*.zpl;*.prn|PDF (*.pdf)|*.pdf",
              "Arquivos do Publisher, ZPL e PDF (*.pub;*.zpl;*.prn;*.pdf)|*.pub;*.zpl;*.prn;*.pdf|Arquivos do Publisher (*.pub)|*.pub|ZPL (*.zpl;*.prn)|*.zpl;*.prn|PDF (*.pdf)|*.pdf",
              "Publisher, ZPL and PDF files (*.pub;*.zpl;*.prn;*.pdf)|*.pub;*.zpl;*.prn;*.pdf|Publisher files (*.pub)|*.pub|ZPL (*.zpl;*.prn)|*.zpl;*.prn|PDF (*.pdf)|*.pdf");

        /// <summary>
        /// pt-PT "Guardar" against pt-BR "Salvar".
        /// </summary>
        public static string SaveDialogTitle => T(
            "Guardar documento", "Salvar documento", "Save document");

        /// <summary>
        /// One entry, .tix only, the same pattern in all three wordings.
        /// </summary>
        public static string SaveFilter => T(
            "Documentos Fenvaza (*.tix)|*.tix",
            "Documentos Fenvaza (*.tix)|*.tix",
            "Fenvaza documents (*.tix)|*.tix");

        /// <summary>
        /// pt-PT ficheiro against pt-BR arquivo.
        /// </summary>
        public static string FileTypeNotAllowed => T(
            "Tipo de ficheiro não permitido.",
            "Tipo de arquivo não permitido.",
            "File type not allowed.");

        /// <summary>
        /// All three wordings on one line; the Portuguese variants differ as in DocumentMissing.
        /// </summary>
        public static string ContentMissing => T(
            "Conteúdo em falta.", "Conteúdo ausente.", "Content missing.");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string ContentInvalid => T(
            "Conteúdo inválido.", "Conteúdo inválido.", "Invalid content.");

        /// <summary>
        /// The dialog title for PDF export, the same in both Portuguese variants.
        /// </summary>
        public static string ExportPdfTitle => T(
            "Exportar PDF", "Exportar PDF", "Export PDF");

        /// <summary>
        /// One entry, .pdf only.
        /// </summary>
        public static string PdfFilter => T(
            "Documentos PDF (*.pdf)|*.pdf",
            "Documentos PDF (*.pdf)|*.pdf",
            "PDF documents (*.pdf)|*.pdf");

        /// <summary>
        /// For content that is not a PDF, as opposed to PdfInvalid, which is about a generated PDF.
        /// </summary>
        public static string NotPdf => T(
            "O conteúdo não é um PDF.",
            "O conteúdo não é um PDF.",
            "The content is not a PDF.");

        /// <summary>
        /// The same title in both Portuguese variants.
        /// </summary>
        public static string ExportCsvTitle => T(
            "Exportar CSV", "Exportar CSV", "Export CSV");

        /// <summary>
        /// One entry, .csv only; CsvImportFilter accepts more.
        /// </summary>
        public static string CsvFilter => T(
            "Ficheiros CSV (*.csv)|*.csv",
            "Arquivos CSV (*.csv)|*.csv",
            "CSV files (*.csv)|*.csv");

        /// <summary>
        /// The CSV counterpart of NotPdf.
        /// </summary>
        public static string NotCsv => T(
            "O conteúdo não é um CSV.",
            "O conteúdo não é um CSV.",
            "The content is not a CSV.");

        /// <summary>
        /// Only builds the message. It restarts nothing and sends no report; the text just tells
        /// the user what to expect after reopening. pt-PT says tabs where pt-BR says abas.
        /// </summary>
        public static string EditorEngineStopped => T(
            "O motor do editor parou. Feche e abra o Fenvaza: as tabs voltam como estavam e o Fenvaza propõe enviar o relatório de erros à Norvalis.",
            "O motor do editor parou. Feche e abra o Fenvaza: as abas voltam como estavam e o Fenvaza propõe enviar o relatório de erros à Norvalis.",
            "The editor engine stopped. Close and open Fenvaza again: the tabs come back as they were and Fenvaza offers to send the error report to Norvalis.");

        /// <summary>
        /// The same title in both Portuguese variants.
        /// </summary>
        public static string ExportZplTitle => T(
            "Exportar formato Zebra", "Exportar formato Zebra", "Export Zebra format");

        /// <summary>
        /// One entry, .zpl only, though the import filter also accepts .prn.
        /// </summary>
        public static string ZplFilter => T(
            "Ficheiros ZPL (*.zpl)|*.zpl",
            "Arquivos ZPL (*.zpl)|*.zpl",
            "ZPL files (*.zpl)|*.zpl");

        /// <summary>
        /// All three wordings on one line, with the same Portuguese in both variants.
        /// </summary>
        public static string NotZpl => T(
            "O conteúdo não é ZPL.", "O conteúdo não é ZPL.", "The content is not ZPL.");

        /// <summary>
        /// The same title in both Portuguese variants.
        /// </summary>
        public static string ImportDataTitle => T(
            "Importar dados (CSV)",
            "Importar dados (CSV)",
            "Import data (CSV)");

        /// <summary>
        /// Two entries: .csv with .txt, then every file with *.*.
        /// </summary>
        public static string CsvImportFilter => T(
            "Ficheiros CSV (*.csv;*.txt)|*.csv;*.txt|Todos os ficheiros (*.*)|*.*",
            "Arquivos CSV (*.csv;*.txt)|*.csv;*.txt|Todos os arquivos (*.*)|*.*",
            "CSV files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*");

        /// <summary>
        /// pt-PT "Ligar a dados" against pt-BR "Conectar a dados".
        /// </summary>
        public static string DataSourceTitle => T(
            "Ligar a dados (Excel ou CSV)",
            "Conectar a dados (Excel ou CSV)",
            "Connect to data (Excel or CSV)");

        /// <summary>
        /// Three entries: all accepted kinds, workbooks (.xlsx and .xlsm), then .csv with .txt. The
        /// pt-BR workbook description differs from pt-PT.
        /// </summary>
        public static string DataSourceFilter => T(
            "Excel e CSV (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|Livros do Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Ficheiros CSV (*.csv;*.txt)|*.csv;*.txt",
            "Excel e CSV (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|Pastas de trabalho do Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|Arquivos CSV (*.csv;*.txt)|*.csv;*.txt",
            "Excel and CSV (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|Excel workbooks (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|CSV files (*.csv;*.txt)|*.csv;*.txt");

        /// <summary>
        /// The name goes inside parentheses. The pt-BR sentence order differs from pt-PT.
        /// </summary>
        public static string DataSourceMissing(string name) => T(
            $"Não foi encontrado o ficheiro dos dados ({name}).",
            $"O arquivo dos dados ({name}) não foi encontrado.",
            $"The data file ({name}) was not found.");

        /// <summary>
        /// Tells the user to confirm the file with the Refresh command, named Atualizar in
        /// Portuguese.
        /// </summary>
        public static string DataSourceNotAuthorized(string name) => T(
            $"O ficheiro dos dados ({name}) ainda não foi escolhido neste computador: confirme-o em Atualizar.",
            $"O arquivo dos dados ({name}) ainda não foi escolhido neste computador: confirme-o em Atualizar.",
            $"The data file ({name}) has not been chosen on this computer yet: confirm it with Refresh.");

        /// <summary>
        /// Name first, then the detail after a colon, with no closing period.
        /// </summary>
        public static string DataSourceUnreadable(string name, string detail) => T(
            $"Não foi possível ler {name}: {detail}",
            $"Não foi possível ler {name}: {detail}",
            $"Could not read {name}: {detail}");

        /// <summary>
        /// States two limits as fixed text, 10 000 records and 20 MB. English writes 10,000 with a
        /// comma, while Portuguese groups the digits with a space.
        /// </summary>
        public static string DataSourceTooLarge => T(
            "Os dados são demasiados para uma etiqueta (o máximo são 10 000 registos e 20 MB de texto).",
            "Os dados são grandes demais para uma etiqueta (o máximo são 10 000 registros e 20 MB de texto).",
            "There is too much data for a label (the maximum is 10,000 records and 20 MB of text).");

        /// <summary>
        /// Names the .xlsx extension in all three wordings. pt-PT calls a workbook livro and pt-BR
        /// "pasta de trabalho".
        /// </summary>
        public static string ExcelInvalid => T(
            "O ficheiro não é um livro do Excel (.xlsx) ou está danificado.",
            "O arquivo não é uma pasta de trabalho do Excel (.xlsx) ou está danificado.",
            "The file is not an Excel workbook (.xlsx) or it is damaged.");

        /// <summary>
        /// The sheet name goes inside escaped double quotes. pt-PT says folha and pt-BR planilha.
        /// </summary>
        public static string ExcelSheetMissing(string sheet) => T(
            $"O livro não tem a folha \"{sheet}\".",
            $"A pasta de trabalho não tem a planilha \"{sheet}\".",
            $"The workbook has no \"{sheet}\" sheet.");

        /// <summary>
        /// The word for true in the current language; both Portuguese variants use the same word.
        /// </summary>
        public static string ExcelTrue => T(
            "VERDADEIRO", "VERDADEIRO", "TRUE");

        /// <summary>
        /// The counterpart of ExcelTrue.
        /// </summary>
        public static string ExcelFalse => T(
            "FALSO", "FALSO", "FALSE");

        /// <summary>
        /// pt-PT "base de dados" against pt-BR "banco de dados".
        /// </summary>
        public static string DatabaseProviderUnknown => T(
            "Tipo de base de dados desconhecido.",
            "Tipo de banco de dados desconhecido.",
            "Unknown database type.");

        /// <summary>
        /// Describes the expected shape of a connection string: name=value parts separated by
        /// semicolons.
        /// </summary>
        public static string DatabaseConnectionInvalid => T(
            "O texto de ligação não é válido: veja se cada parte tem a forma nome=valor, separadas por ponto e vírgula.",
            "O texto de conexão não é válido: veja se cada parte tem a forma nome=valor, separadas por ponto e vírgula.",
            "The connection string is not valid: check that each part has the form name=value, separated by semicolons.");

        /// <summary>
        /// pt-PT "texto de ligação" against pt-BR "texto de conexão".
        /// </summary>
        public static string DatabaseConnectionMissing => T(
            "Escreva o texto de ligação.",
            "Escreva o texto de conexão.",
            "Enter the connection string.");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string DatabaseServerMissing => T(
            "Escreva o nome do servidor.",
            "Escreva o nome do servidor.",
            "Enter the server name.");

        /// <summary>
        /// Offers Windows authentication as the alternative to typing a user.
        /// </summary>
        public static string DatabaseUserMissing => T(
            "Escreva o utilizador da base de dados (ou escolha a autenticação do Windows).",
            "Escreva o usuário do banco de dados (ou escolha a autenticação do Windows).",
            "Enter the database user (or choose Windows authentication).");

        /// <summary>
        /// Says the password is not saved on this computer.
        /// </summary>
        public static string DatabaseNeedsPassword => T(
            "A ligação precisa da palavra-passe da base de dados, que não está guardada neste computador.",
            "A conexão precisa da senha do banco de dados, que não está salva neste computador.",
            "The connection needs the database password, which is not saved on this computer.");

        /// <summary>
        /// Points to the Refresh command, like the other not-authorized texts here.
        /// </summary>
        public static string DatabaseNotAuthorized => T(
            "Esta ligação à base de dados ainda não foi confirmada neste computador: confirme-a em Atualizar.",
            "Esta conexão com o banco de dados ainda não foi confirmada neste computador: confirme-a em Atualizar.",
            "This database connection has not been confirmed on this computer yet: confirm it with Refresh.");

        /// <summary>
        /// The detail follows a colon, with no closing period.
        /// </summary>
        public static string DatabaseError(string detail) => T(
            $"A base de dados respondeu com um erro: {detail}",
            $"O banco de dados respondeu com um erro: {detail}",
            $"The database returned an error: {detail}");

        /// <summary>
        /// The database counterpart of WebTimeout.
        /// </summary>
        public static string DatabaseTimeout => T(
            "A base de dados não respondeu a tempo.",
            "O banco de dados não respondeu a tempo.",
            "The database did not respond in time.");

        /// <summary>
        /// Lists the rules a query must meet: a single statement starting with SELECT or WITH, with
        /// no INTO, no EXEC and nothing that changes data. This member only returns the sentence.
        /// </summary>
        public static string DatabaseQueryNotSelect => T(
            "A consulta tem de ser uma só, começar por SELECT ou WITH e não ter INTO, EXEC nem comandos que mudem dados, nem texto que este motor leia de outra maneira: o Fenvaza só lê dados.",
            "A consulta tem de ser uma só, começar com SELECT ou WITH e não ter INTO, EXEC nem comandos que alterem dados, nem texto que este motor leia de outra maneira: o Fenvaza só lê dados.",
            "The query must be a single statement that starts with SELECT or WITH, without INTO, EXEC or commands that change data, and without text this engine reads differently: Fenvaza only reads data.");

        /// <summary>
        /// pt-PT "devolveu" against pt-BR "retornou".
        /// </summary>
        public static string DatabaseNoResult => T(
            "A consulta não devolveu nenhuma tabela de dados.",
            "A consulta não retornou nenhuma tabela de dados.",
            "The query did not return a table of data.");

        /// <summary>
        /// The table name goes inside escaped double quotes.
        /// </summary>
        public static string DatabaseTableInvalid(string name) => T(
            $"Não é possível ler a tabela \"{name}\".",
            $"Não é possível ler a tabela \"{name}\".",
            $"The \"{name}\" table cannot be read.");

        public static string DatabaseTooManyParameters(int max) => T(
            $"A consulta tem demasiadas perguntas @nome: o máximo é {max}.",
            $"A consulta tem perguntas @nome demais: o máximo é {max}.",
            $"The query has too many @name questions: the maximum is {max}.");

        public static string DatabaseParameterMissing(string name) => T(
            $"Falta a resposta à pergunta @{name} da consulta.",
            $"Falta a resposta à pergunta @{name} da consulta.",
            $"The answer to the @{name} question of the query is missing.");

        /// <summary>
        /// Same @ convention as DatabaseParameterMissing.
        /// </summary>
        public static string DatabaseParameterTooLong(string name) => T(
            $"A resposta à pergunta @{name} é demasiado comprida.",
            $"A resposta à pergunta @{name} é longa demais.",
            $"The answer to the @{name} question is too long.");

        /// <summary>
        /// The dialog title for choosing the database file; pt-PT says ficheiro and pt-BR arquivo.
        /// </summary>
        public static string DatabaseAccessFileTitle => T(
            "Ficheiro do Access", "Arquivo do Access", "Access file");

        /// <summary>
        /// One entry covering both .accdb and .mdb.
        /// </summary>
        public static string DatabaseAccessFileFilter => T(
            "Bases de dados do Access (*.accdb, *.mdb)|*.accdb;*.mdb",
            "Bancos de dados do Access (*.accdb, *.mdb)|*.accdb;*.mdb",
            "Access databases (*.accdb, *.mdb)|*.accdb;*.mdb");

        /// <summary>
        /// These are regular, not verbatim, strings, so each doubled backslash in the source
        /// becomes one in the text. The examples therefore show C:\Dados\artigos.accdb and a
        /// network path starting with two backslashes.
        /// </summary>
        public static string DatabaseAccessFileInvalid => T(
            "Escolha o ficheiro do Access (.accdb ou .mdb) com o caminho completo, por exemplo C:\\Dados\\artigos.accdb ou \\\\servidor\\pasta\\artigos.accdb.",
            "Escolha o arquivo do Access (.accdb ou .mdb) com o caminho completo, por exemplo C:\\Dados\\artigos.accdb ou \\\\servidor\\pasta\\artigos.accdb.",
            "Choose the Access file (.accdb or .mdb) with its full path, for example C:\\Data\\items.accdb or \\\\server\\folder\\items.accdb.");

        /// <summary>
        /// A null path selects the data-source wording, which sends the user to the Windows ODBC
        /// settings. Any other path is inserted into the sentence as given.
        /// </summary>
        public static string DatabaseAccessFileMissing(string? path) => path is null
            ? T(
                "O ficheiro do Access da origem de dados ODBC não existe ou não está acessível. Confirme o caminho da origem de dados em \"Origens de dados ODBC\" do Windows, ou escolha o ficheiro em \"Ficheiro do Access\".",
                "O arquivo do Access da fonte de dados ODBC não existe ou não está acessível. Confirme o caminho da fonte de dados em \"Fontes de dados ODBC\" do Windows, ou escolha o arquivo em \"Arquivo do Access\".",
                "The Access file of the ODBC data source does not exist or cannot be reached. Check the data source path in Windows \"ODBC Data Sources\", or choose the file under \"Access file\".")
            : T(
                $"O ficheiro do Access {path} não existe ou não está acessível. Confirme o caminho (numa pasta de rede, se este computador está ligado a ela) ou escolha o ficheiro outra vez.",
                $"O arquivo do Access {path} não existe ou não está acessível. Confirme o caminho (numa pasta de rede, se este computador está conectado a ela) ou escolha o arquivo novamente.",
                $"The Access file {path} does not exist or cannot be reached. Check the path (for a network folder, that this computer is connected to it) or choose the file again.");

        /// <summary>
        /// A null name is replaced by a phrase in each language. Example in English: null gives
        /// "The file of the data source is not ...", while "a.accdb" gives "The file a.accdb is not
        /// ...".
        /// </summary>
        public static string DatabaseAccessFormat(string? name) => T(
            $"O ficheiro {name ?? "da origem de dados"} não é uma base de dados do Access que o controlador consiga abrir, ou está danificado. Abra-o no Access para confirmar; se estiver danificado, use \"Compactar e Reparar Base de Dados\".",
            $"O arquivo {name ?? "da fonte de dados"} não é um banco de dados do Access que o driver consiga abrir, ou está danificado. Abra-o no Access para confirmar; se estiver danificado, use \"Compactar e Reparar Banco de Dados\".",
            $"The file {name ?? "of the data source"} is not an Access database the driver can open, or it is damaged. Open it in Access to check; if it is damaged, use \"Compact and Repair Database\".");

        /// <summary>
        /// Names the password box in each language: Palavra-passe in pt-PT, Senha in pt-BR.
        /// </summary>
        public static string DatabaseAccessPassword => T(
            "A base de dados do Access tem palavra-passe e falta ou não está certa: escreva-a no campo Palavra-passe e ligue outra vez.",
            "O banco de dados do Access tem senha e ela falta ou não está certa: escreva-a no campo Senha e conecte novamente.",
            "The Access database has a password, and it is missing or wrong: enter it in the Password box and connect again.");

        /// <summary>
        /// Same null fallback as DatabaseAccessFormat. Example in English: null gives "The file of
        /// the database is open in exclusive mode ...".
        /// </summary>
        public static string DatabaseAccessInUse(string? name) => T(
            $"O ficheiro {name ?? "da base de dados"} está aberto em modo exclusivo noutro programa (por exemplo no Access). Feche-o lá, ou abra-o no Access em modo partilhado, e ligue outra vez.",
            $"O arquivo {name ?? "do banco de dados"} está aberto em modo exclusivo em outro programa (por exemplo no Access). Feche-o lá, ou abra-o no Access em modo compartilhado, e conecte novamente.",
            $"The file {name ?? "of the database"} is open in exclusive mode in another program (for example in Access). Close it there, or open it in Access in shared mode, and connect again.");

        /// <summary>
        /// The driver does not answer this bitness: the other one installed can
        /// even be the reason (an Office of one bitness only brings the driver
        /// of that bitness with it).
        /// </summary>
        public static string DatabaseAccessDriverMissing(int bits) => T(
            $"O controlador ODBC do Access para os programas de {bits} bits, como o Fenvaza, não está instalado neste computador (um Office de {Other(bits)} bits só traz o de {Other(bits)} bits). Instale o \"Microsoft Access Database Engine 2016 Redistributable\" de {bits} bits, do site da Microsoft, e ligue outra vez; se o instalador recusar por causa do Office, corra-o com /quiet.",
            $"O driver ODBC do Access para os programas de {bits} bits, como o Fenvaza, não está instalado neste computador (um Office de {Other(bits)} bits só traz o de {Other(bits)} bits). Instale o \"Microsoft Access Database Engine 2016 Redistributable\" de {bits} bits, do site da Microsoft, e conecte novamente; se o instalador recusar por causa do Office, execute-o com /quiet.",
            $"The Access ODBC driver for {bits}-bit programs, such as Fenvaza, is not installed on this computer ({Other(bits)}-bit Office only includes the {Other(bits)}-bit one). Install the {bits}-bit \"Microsoft Access Database Engine 2016 Redistributable\" from the Microsoft website and connect again; if the installer refuses because of Office, run it with /quiet.");

        /// <summary>
        /// Example: ("D", 64) gives "The "D" ODBC driver is not installed on this computer for
        /// 64-bit programs, such as Fenvaza. Install the 64-bit version of the driver and connect
        /// again." in English.
        /// </summary>
        public static string DatabaseOdbcDriverMissing(string driver, int bits) => T(
            $"O controlador ODBC \"{driver}\" não está instalado neste computador para os programas de {bits} bits, como o Fenvaza. Instale a versão de {bits} bits do controlador e ligue outra vez.",
            $"O driver ODBC \"{driver}\" não está instalado neste computador para os programas de {bits} bits, como o Fenvaza. Instale a versão de {bits} bits do driver e conecte novamente.",
            $"The \"{driver}\" ODBC driver is not installed on this computer for {bits}-bit programs, such as Fenvaza. Install the {bits}-bit version of the driver and connect again.");

        /// <summary>
        /// Uses Other to name the bitness that does not work. With bits 64, the text says 32-bit
        /// data sources do not work and points to the 64-bit ODBC Data Sources tool.
        /// </summary>
        public static string DatabaseOdbcDsnMissing(string dsn, int bits) => T(
            $"A origem de dados ODBC \"{dsn}\" não existe para os programas de {bits} bits, como o Fenvaza (as de {Other(bits)} bits não servem). Crie-a em \"Origens de dados ODBC ({bits} bits)\" do Windows ou, para um ficheiro do Access, escolha \"Ficheiro do Access\" na origem de dados ODBC.",
            $"A fonte de dados ODBC \"{dsn}\" não existe para os programas de {bits} bits, como o Fenvaza (as de {Other(bits)} bits não servem). Crie-a em \"Fontes de dados ODBC ({bits} bits)\" do Windows ou, para um arquivo do Access, escolha \"Arquivo do Access\" na fonte de dados ODBC.",
            $"The \"{dsn}\" ODBC data source does not exist for {bits}-bit programs, such as Fenvaza ({Other(bits)}-bit ones do not work). Create it in Windows \"ODBC Data Sources ({bits}-bit)\" or, for an Access file, choose \"Access file\" as the ODBC data source.");

        /// <summary>
        /// Returns 32 only for 64. Any other input, 32 included, gives 64.
        /// </summary>
        private static int Other(int bits) => bits == 64 ? 32 : 64;

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string WebAddressInvalid => T(
            "O endereço web não é válido.",
            "O endereço web não é válido.",
            "The web address is not valid.");

        /// <summary>
        /// States the scheme rule: https, or http only on the local network, and no user or
        /// password in the address.
        /// </summary>
        public static string WebAddressNotAllowed => T(
            "O endereço tem de começar por https:// (http:// só na rede local) e não pode ter utilizador nem palavra-passe.",
            "O endereço precisa começar com https:// (http:// só na rede local) e não pode ter usuário nem senha.",
            "The address must start with https:// (http:// only on the local network) and cannot contain a user or password.");

        /// <summary>
        /// This string is not interpolated, so {{nome}} prints with both braces doubled, the same
        /// form WebParameterMissing prints.
        /// </summary>
        public static string WebQuestionInHost => T(
            "As perguntas {{nome}} só podem estar no caminho ou na consulta do endereço, não no servidor.",
            "As perguntas {{nome}} só podem estar no caminho ou na consulta do endereço, não no servidor.",
            "The {{name}} questions can only be in the path or the query of the address, not in the server.");

        /// <summary>
        /// In an interpolated string, {{{{ gives two literal opening braces, {name} inserts the
        /// name, and }}}} gives two closing braces. Example: ("id") prints {{id}}.
        /// </summary>
        public static string WebParameterMissing(string name) => T(
            $"Falta a resposta à pergunta {{{{{name}}}}} do endereço.",
            $"Falta a resposta à pergunta {{{{{name}}}}} do endereço.",
            $"The answer to the {{{{{name}}}}} question of the address is missing.");

        /// <summary>
        /// Same brace handling as WebParameterMissing.
        /// </summary>
        public static string WebParameterTooLong(string name) => T(
            $"A resposta à pergunta {{{{{name}}}}} é demasiado comprida.",
            $"A resposta à pergunta {{{{{name}}}}} é longa demais.",
            $"The answer to the {{{{{name}}}}} question is too long.");

        /// <summary>
        /// The header name goes inside escaped double quotes.
        /// </summary>
        public static string WebHeaderInvalid(string name) => T(
            $"O cabeçalho \"{name}\" não se pode usar.",
            $"O cabeçalho \"{name}\" não pode ser usado.",
            $"The \"{name}\" header cannot be used.");

        /// <summary>
        /// Example: WebTooManyHeaders(8) gives "There are too many headers: the maximum is 8." in
        /// English.
        /// </summary>
        public static string WebTooManyHeaders(int max) => T(
            $"São demasiados cabeçalhos: o máximo é {max}.",
            $"São cabeçalhos demais: o máximo é {max}.",
            $"There are too many headers: the maximum is {max}.");

        /// <summary>
        /// Says the header values are not saved on this computer, the web counterpart of
        /// DatabaseNeedsPassword.
        /// </summary>
        public static string WebNeedsHeaders => T(
            "O endereço precisa dos valores dos cabeçalhos, que não estão guardados neste computador.",
            "O endereço precisa dos valores dos cabeçalhos, que não estão salvos neste computador.",
            "The address needs the header values, which are not saved on this computer.");

        /// <summary>
        /// Points to the Refresh command, like the data-file and database texts.
        /// </summary>
        public static string WebNotAuthorized => T(
            "Este endereço web ainda não foi confirmado neste computador: confirme-o em Atualizar.",
            "Este endereço web ainda não foi confirmado neste computador: confirme-o em Atualizar.",
            "This web address has not been confirmed on this computer yet: confirm it with Refresh.");

        /// <summary>
        /// The reason is added in parentheses only when it has any characters. Example in English:
        /// (404, "Not Found") gives "The server returned error 404 (Not Found)." and (404, "")
        /// gives "The server returned error 404.". reason must not be null, since its Length is
        /// read.
        /// </summary>
        public static string WebStatus(int code, string reason) => T(
            $"O servidor respondeu com o erro {code}{(reason.Length > 0 ? " (" + reason + ")" : "")}.",
            $"O servidor respondeu com o erro {code}{(reason.Length > 0 ? " (" + reason + ")" : "")}.",
            $"The server returned error {code}{(reason.Length > 0 ? " (" + reason + ")" : "")}.");

        /// <summary>
        /// The 20 MB figure is fixed text, the same figure DataSourceTooLarge states.
        /// </summary>
        public static string WebTooLarge => T(
            "A resposta é demasiado grande (máximo 20 MB).",
            "A resposta é grande demais (máximo 20 MB).",
            "The response is too large (maximum 20 MB).");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string WebTimeout => T(
            "O servidor não respondeu a tempo.",
            "O servidor não respondeu a tempo.",
            "The server did not respond in time.");

        /// <summary>
        /// The detail follows a colon, with no closing period.
        /// </summary>
        public static string WebError(string detail) => T(
            $"Não foi possível ligar ao servidor: {detail}",
            $"Não foi possível conectar ao servidor: {detail}",
            $"Could not connect to the server: {detail}");

        /// <summary>
        /// About a redirect that is not followed, as opposed to WebTooManyRedirects.
        /// </summary>
        public static string WebRedirectNotAllowed => T(
            "O servidor mandou para outro endereço que o Fenvaza não segue.",
            "O servidor redirecionou para outro endereço que o Fenvaza não segue.",
            "The server redirected to another address that Fenvaza does not follow.");

        /// <summary>
        /// About a chain of redirects that ran too long.
        /// </summary>
        public static string WebTooManyRedirects => T(
            "O servidor mandou para outros endereços vezes demais.",
            "O servidor redirecionou para outros endereços vezes demais.",
            "The server redirected to other addresses too many times.");

        /// <summary>
        /// pt-PT ficheiro against pt-BR arquivo in the dialog title.
        /// </summary>
        public static string LicenseFileTitle => T(
            "Ativar com um ficheiro",
            "Ativar com um arquivo",
            "Activate with a file");

        /// <summary>
        /// Two entries: the license file kind with the .licenca extension, then every file with
        /// *.*.
        /// </summary>
        public static string LicenseFileFilter => T(
            "Comprovativo da licença do Fenvaza (*.licenca)|*.licenca|Todos os ficheiros (*.*)|*.*",
            "Comprovante da licença do Fenvaza (*.licenca)|*.licenca|Todos os arquivos (*.*)|*.*",
            "Fenvaza license file (*.licenca)|*.licenca|All files (*.*)|*.*");

        /// <summary>
        /// Why a license file the operator picked was not applied: another machine's,
        /// past its date, a Windows clock that is behind or a file that needs a newer
        /// version get their own wording; anything else reads as a file that is not
        /// valid.
        /// </summary>
        public static string LicenseFileRejected(LicenseStatus status) => status switch
        {
            LicenseStatus.OtherMachine => T(
                "Este ficheiro é de outro PC. Peça a ativação com o código da máquina deste PC (em Acerca do Fenvaza).",
                "Este arquivo é de outro PC. Peça a ativação com o código da máquina deste PC (em Sobre o Fenvaza).",
                "This file is for another PC. Request the activation with this PC's machine code (in About Fenvaza)."),
            LicenseStatus.Expired => T(
                "Este ficheiro já não é válido: peça uma ativação nova.",
                "Este arquivo não é mais válido: peça uma ativação nova.",
                "This file is no longer valid: request a new activation."),
            LicenseStatus.ClockBehind => T(
                "A data do Windows está atrasada. Acerte a data e a hora e tente outra vez.",
                "A data do Windows está atrasada. Acerte a data e a hora e tente novamente.",
                "The Windows date is behind. Set the correct date and time and try again."),
            LicenseStatus.NeedsUpdate => T(
                "Este ficheiro precisa de uma versão mais recente do Fenvaza.",
                "Este arquivo precisa de uma versão mais recente do Fenvaza.",
                "This file needs a newer version of Fenvaza."),
            _ => T(
                "Este ficheiro não é uma licença válida do Fenvaza.",
                "Este arquivo não é uma licença válida do Fenvaza.",
                "This file is not a valid Fenvaza license."),
        };

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string LicenseLocked => T(
            "O Fenvaza está bloqueado neste PC: sem uma licença válida não imprime nem exporta.",
            "O Fenvaza está bloqueado neste PC: sem uma licença válida não imprime nem exporta.",
            "Fenvaza is locked on this PC: without a valid license it does not print or export.");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string AlreadyInstalled => T(
            "Esta já é a cópia instalada.",
            "Esta já é a cópia instalada.",
            "This is already the installed copy.");

        /// <summary>
        /// Takes the installed version first and the running one second; swapping them would call
        /// the older version the newer one.
        /// </summary>
        public static string InstallOlder(string installed, string current) => T(
            $"Já está instalada a versão {installed}, mais recente do que esta ({current}). A instalação não recua versões.",
            $"Já está instalada a versão {installed}, mais recente do que esta ({current}). A instalação não recua versões.",
            $"Version {installed} is already installed, newer than this one ({current}). Installing does not go back to an older version.");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string InstalledOpen => T(
            "O Fenvaza instalado está aberto. Feche-o e tente novamente.",
            "O Fenvaza instalado está aberto. Feche-o e tente novamente.",
            "The installed Fenvaza is open. Close it and try again.");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string IsOldCopy => T(
            "Esta é a cópia da instalação antiga.",
            "Esta é a cópia da instalação antiga.",
            "This is the copy from the old installation.");

        /// <summary>
        /// pt-PT apagar against pt-BR excluir for deleting the folder.
        /// </summary>
        public static string OldFolderNotDeleted(string folder) => T(
            $"Não foi possível apagar a pasta {folder}: feche o Fenvaza antigo, se estiver aberto, e tente outra vez.",
            $"Não foi possível excluir a pasta {folder}: feche o Fenvaza antigo, se estiver aberto, e tente novamente.",
            $"Could not delete the folder {folder}: close the old Fenvaza, if it is open, and try again.");

        // Installer
        public static string ShortcutsFailed => T(
            "Não foi possível criar atalhos.",
            "Não foi possível criar atalhos.",
            "Could not create shortcuts.");

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string ShortcutDescription => T(
            "Fenvaza: editor de documentos e etiquetas",
            "Fenvaza: editor de documentos e etiquetas",
            "Fenvaza: document and label editor");

        // The names of the file types the installer registers
        public static string DocumentTypeName => T(
            "Documento Fenvaza", "Documento Fenvaza", "Fenvaza document");

        /// <summary>
        /// Both Portuguese variants share this file type name.
        /// </summary>
        public static string BatchTypeName => T(
            "Lote de documentos Fenvaza", "Lote de documentos Fenvaza", "Fenvaza document batch");

        /// <summary>
        /// Names the .pub kind with an import hint; pt-PT ficheiro against pt-BR arquivo.
        /// </summary>
        public static string PublisherTypeName => T(
            "Ficheiro do Publisher (importar com Fenvaza)",
            "Arquivo do Publisher (importar com Fenvaza)",
            "Publisher file (import with Fenvaza)");

        // The batch file: a list of .tix documents printed in one go
        public static string DocBatchInvalid => T(
            "O ficheiro não é um lote do Fenvaza (.tixbat) ou está danificado.",
            "O arquivo não é um lote do Fenvaza (.tixbat) ou está danificado.",
            "The file is not an Fenvaza batch (.tixbat) or it is damaged.");

        /// <summary>
        /// Tells the user to update before the batch can be opened.
        /// </summary>
        public static string DocBatchNewer => T(
            "Este lote foi gravado por uma versão mais recente do Fenvaza: atualize o Fenvaza para o abrir.",
            "Este lote foi salvo por uma versão mais recente do Fenvaza: atualize o Fenvaza para abri-lo.",
            "This batch was saved by a newer version of Fenvaza: update Fenvaza to open it.");

        /// <summary>
        /// Example: DocBatchTooManyLines(100) gives "The batch has more than 100 documents." in
        /// English.
        /// </summary>
        public static string DocBatchTooManyLines(int max) => T(
            $"O lote tem mais de {max} documentos.",
            $"O lote tem mais de {max} documentos.",
            $"The batch has more than {max} documents.");

        public static string DocBatchInvalidLine(int line) => T(
            $"A linha {line} do lote está danificada (o documento, os registos, a impressora, as cópias ou a quantidade).",
            $"A linha {line} do lote está danificada (o documento, os registros, a impressora, as cópias ou a quantidade).",
            $"Line {line} of the batch is damaged (the document, the records, the printer, the copies or the quantity).");

        /// <summary>
        /// The name starts the sentence and is joined with +.
        /// </summary>
        public static string DocBatchFileNotAllowed(string name) => T(
            name + " não faz parte de um lote aberto nesta janela: escolha-o na janela do lote.",
            name + " não faz parte de um lote aberto nesta janela: escolha-o na janela do lote.",
            name + " is not part of a batch opened in this window: choose it in the batch window.");

        /// <summary>
        /// The pt-BR sentence order differs from pt-PT.
        /// </summary>
        public static string DocBatchFileMissing(string name) => T(
            "Não foi encontrado o ficheiro " + name + ".",
            "O arquivo " + name + " não foi encontrado.",
            "The file " + name + " was not found.");

        /// <summary>
        /// The detail is appended with + after a colon.
        /// </summary>
        public static string DocBatchStopNotSaved(string detail) => T(
            "Não foi possível guardar onde o lote parou: " + detail,
            "Não foi possível salvar onde o lote parou: " + detail,
            "Where the batch stopped could not be saved: " + detail);

        // The notification at the end of a batch
        public static string DocBatchNoticeTitle(string name) => T(
            "Fenvaza: lote " + name,
            "Fenvaza: lote " + name,
            "Fenvaza: batch " + name);

        /// <summary>
        /// The same text in both Portuguese variants.
        /// </summary>
        public static string DocBatchNoticeClick => T(
            "Clique para ver o relatório.",
            "Clique para ver o relatório.",
            "Click to see the report.");

        /// <summary>
        /// Offers two ways out: leave operator mode, or print the batch from the command line.
        /// </summary>
        public static string DocBatchOperatorMode => T(
            "O modo operador não abre lotes de documentos. Saia do modo operador para abrir o lote, ou imprima-o pela linha de comandos.",
            "O modo operador não abre lotes de documentos. Saia do modo operador para abrir o lote, ou imprima-o pela linha de comando.",
            "Operator mode does not open document batches. Leave operator mode to open the batch, or print it from the command line.");

        // The batch window's file dialogs
        public static string DocBatchOpenTitle => T(
            "Abrir lote de documentos", "Abrir lote de documentos", "Open document batch");

        /// <summary>
        /// pt-PT Gravar against pt-BR Salvar.
        /// </summary>
        public static string DocBatchSaveTitle => T(
            "Gravar lote de documentos", "Salvar lote de documentos", "Save document batch");

        /// <summary>
        /// One entry, .tixbat only.
        /// </summary>
        public static string DocBatchFilter => T(
            "Lotes do Fenvaza (*.tixbat)|*.tixbat", "Lotes do Fenvaza (*.tixbat)|*.tixbat", "Fenvaza batches (*.tixbat)|*.tixbat");

        /// <summary>
        /// The default file name a batch gets in each language.
        /// </summary>
        public static string DocBatchDefaultName => T("lote", "lote", "batch");

        /// <summary>
        /// pt-PT Acrescentar against pt-BR Adicionar.
        /// </summary>
        public static string DocBatchDocumentsTitle => T(
            "Acrescentar documentos ao lote",
            "Adicionar documentos ao lote",
            "Add documents to the batch");

        /// <summary>
        /// One entry, .tix only.
        /// </summary>
        public static string DocBatchDocumentsFilter => T(
            "Documentos Fenvaza (*.tix)|*.tix", "Documentos Fenvaza (*.tix)|*.tix", "Fenvaza documents (*.tix)|*.tix");

        /// <summary>
        /// pt-PT registos against pt-BR registros.
        /// </summary>
        public static string DocBatchRecordsTitle => T(
            "Registos para o documento do lote",
            "Registros para o documento do lote",
            "Records for the batch document");

        /// <summary>
        /// One entry listing the five record file kinds together.
        /// </summary>
        public static string DocBatchRecordsFilter => T(
            "Registos (*.csv;*.txt;*.json;*.xml;*.xlsx)|*.csv;*.txt;*.json;*.xml;*.xlsx",
            "Registros (*.csv;*.txt;*.json;*.xml;*.xlsx)|*.csv;*.txt;*.json;*.xml;*.xlsx",
            "Records (*.csv;*.txt;*.json;*.xml;*.xlsx)|*.csv;*.txt;*.json;*.xml;*.xlsx");
    }
}
