/*
 * Holds fixed, in-memory tables of UI strings per language code and resolves keys against
 * whichever code is currently selected. T reads CurrentLanguageCode on every call and caches
 * nothing, so text built after a SetLanguage call already reflects the new language. Lookup tries
 * the current language first, then the en-us table, then returns the key itself. As a result, a
 * missing translation degrades to English and an unknown key appears verbatim. All of this state
 * is static and shared by every caller in the process.
 */
using System;
using System.Collections.Generic;

namespace QuaviRa.Launcher;

/// <summary>
/// Keys are lookup identifiers only, and their names need not describe their text; for example,
/// ChooseYourExperience holds a please-wait-while-downloading message. Entries containing {0}, such
/// as FoundServerAt, come back unformatted, so the caller must fill the placeholder itself.
/// </summary>
public static class Localization
{
    /// <summary>
    /// The outer map goes from language code to that language's key-to-text map. Both levels
    /// compare with OrdinalIgnoreCase, so "pt-br", "PT-BR" and "pt-BR" all select the Brazilian
    /// table, and "play" finds "Play". Matching is otherwise exact: "ro-RO" or "de-DE" do not match
    /// "ro" or "de" and end up on the English fallback in T. The German PrivacyPolicy text ends the
    /// sentence that IAgreeWithThe begins, so those two keys read correctly only in that order.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Translations = new(StringComparer.OrdinalIgnoreCase)
    {
        // English
        ["en-us"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ConnectToWoUBox"] = "Connect to WoU Box",
            ["EnterIpAddress"] = "Enter WoU.Box IP or URL",
            ["ConnectManually"] = "Connect manually",
            ["InvalidManualAddress"] = "Invalid address. Example: 192.168.1.10 or http://192.168.1.10/",
            ["AutomaticSearch"] = "Automatic search",
            ["ChooseYourExperience"] = "Please wait while the game is downloading",
            ["SelectOneOfTheButtons"] = "The game will start automatically when ready",
            ["RetrievingLatestPatchDefinition"] = "Retrieving latest patch definition...",
            ["TheGameIsStartingNow"] = "The game is starting now...",
            ["Play"] = "Play",
            ["Start"] = "Start",
            ["Cancel"] = "Cancel",
            ["Login"] = "Login",
            ["Back"] = "Back",
            ["Username"] = "Username",
            ["Password"] = "Password",
            ["IAgreeWithThe"] = "I agree with the",
            ["PrivacyPolicy"] = "Privacy Policy",
            ["RegisterQuestion"] = "Don't have an account yet?",
            ["Register"] = "Register",
            ["EnterWoUCodeHeader"] = "Enter WoU Code",
            ["WoUCode"] = "WoU Code",
            ["PleaseEnterWoUCode"] = "Please enter a WoU code",
            ["Connect"] = "Connect",
            ["LookingForWoUBox"] = "Looking for WoUBox...",
            ["Retry"] = "Retry",
            ["Continue"] = "Continue",
            ["FoundServerAt"] = "Found server at {0}",
            ["LanguageLabel"] = "Language",
            ["ServerLabel"] = "Server",
            ["NeedPrivacy"] = "Please agree with the privacy policy",
        },

        // Brazilian Portuguese
        ["pt-BR"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ConnectToWoUBox"] = "Conectar ao WoU Box",
            ["EnterIpAddress"] = "Insira o IP ou URL do WoU.Box",
            ["ConnectManually"] = "Conectar manualmente",
            ["InvalidManualAddress"] = "Endereço inválido. Ex: 192.168.1.10 ou http://192.168.1.10/",
            ["AutomaticSearch"] = "Busca automática",
            ["ChooseYourExperience"] = "Por favor, aguarde enquanto o jogo é baixado",
            ["SelectOneOfTheButtons"] = "O jogo iniciará automaticamente quando estiver pronto",
            ["RetrievingLatestPatchDefinition"] = "Recuperando a definição mais recente do patch...",
            ["TheGameIsStartingNow"] = "O jogo está iniciando agora...",
            ["Play"] = "Jogar",
            ["Start"] = "Iniciar",
            ["Cancel"] = "Cancelar",
            ["Login"] = "Entrar",
            ["Back"] = "Voltar",
            ["Username"] = "Usuário",
            ["Password"] = "Senha",
            ["IAgreeWithThe"] = "Eu concordo com a",
            ["PrivacyPolicy"] = "Política de Privacidade",
            ["RegisterQuestion"] = "Ainda não tem uma conta?",
            ["Register"] = "Registrar",
            ["EnterWoUCodeHeader"] = "Insira o código WoU",
            ["WoUCode"] = "Código WoU",
            ["PleaseEnterWoUCode"] = "Por favor, insira um código WoU",
            ["Connect"] = "Conectar",
            ["LookingForWoUBox"] = "Procurando WoUBox...",
            ["Retry"] = "Tentar novamente",
            ["Continue"] = "Continuar",
            ["FoundServerAt"] = "Servidor encontrado em {0}",
            ["LanguageLabel"] = "Idioma",
            ["ServerLabel"] = "Servidor",
            ["NeedPrivacy"] = "Por favor, concorde com a política de privacidade"
        },

        // Romanian
        ["ro"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ConnectToWoUBox"] = "Conectează-te la WoU Box",
            ["EnterIpAddress"] = "Introduceți IP-ul sau URL-ul WoU.Box",
            ["ConnectManually"] = "Conectare manuală",
            ["InvalidManualAddress"] = "Adresă invalidă. Ex: 192.168.1.10 sau http://192.168.1.10/",
            ["AutomaticSearch"] = "Căutare automată",
            ["ChooseYourExperience"] = "Vă rugăm să așteptați în timp ce jocul se descarcă",
            ["SelectOneOfTheButtons"] = "Jocul va porni automat când este gata",
            ["RetrievingLatestPatchDefinition"] = "Se obține cea mai recentă definiție a patch-ului...",
            ["TheGameIsStartingNow"] = "Jocul pornește acum...",
            ["Play"] = "Pornește",
            ["Start"] = "Start",
            ["Cancel"] = "Anulează",
            ["Login"] = "Autentificare",
            ["Back"] = "Înapoi",
            ["Username"] = "Utilizator",
            ["Password"] = "Parolă",
            ["IAgreeWithThe"] = "Sunt de acord cu",
            ["PrivacyPolicy"] = "Politica de confidențialitate",
            ["RegisterQuestion"] = "Nu ai încă un cont?",
            ["Register"] = "Înregistrare",
            ["EnterWoUCodeHeader"] = "Introdu codul WoU",
            ["WoUCode"] = "Cod WoU",
            ["PleaseEnterWoUCode"] = "Te rugăm să introduci un cod WoU",
            ["Connect"] = "Conectare",
            ["LookingForWoUBox"] = "Se caută WoUBox...",
            ["Retry"] = "Reîncearcă",
            ["Continue"] = "Continuă",
            ["FoundServerAt"] = "Server găsit la {0}",
            ["LanguageLabel"] = "Limbă",
            ["ServerLabel"] = "Server",
            ["NeedPrivacy"] = "Vă rugăm acceptați politica de confidențialitate"

        },

        // German
        ["de"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ConnectToWoUBox"] = "Mit WoU Box verbinden",
            ["EnterIpAddress"] = "WoU.Box IP oder URL eingeben",
            ["ConnectManually"] = "Manuell verbinden",
            ["InvalidManualAddress"] = "Ungültige Adresse. Bsp.: 192.168.1.10 oder http://192.168.1.10/",
            ["AutomaticSearch"] = "Automatische Suche",
            ["ChooseYourExperience"] = "Bitte warten Sie, während das Spiel heruntergeladen wird",
            ["SelectOneOfTheButtons"] = "Das Spiel startet automatisch, sobald es bereit ist",
            ["RetrievingLatestPatchDefinition"] = "Neueste Patch-Definition wird abgerufen...",
            ["TheGameIsStartingNow"] = "Das Spiel startet jetzt...",
            ["Play"] = "Spielen",
            ["Start"] = "Start",
            ["Cancel"] = "Abbrechen",
            ["Login"] = "Anmelden",
            ["Back"] = "Zurück",
            ["Username"] = "Benutzername",
            ["Password"] = "Passwort",
            ["IAgreeWithThe"] = "Ich stimme der",
            ["PrivacyPolicy"] = "Datenschutzerklärung zu",
            ["RegisterQuestion"] = "Noch kein Konto?",
            ["Register"] = "Registrieren",
            ["EnterWoUCodeHeader"] = "WoU-Code eingeben",
            ["WoUCode"] = "WoU-Code",
            ["PleaseEnterWoUCode"] = "Bitte WoU-Code eingeben",
            ["Connect"] = "Verbinden",
            ["LookingForWoUBox"] = "Suche WoUBox...",
            ["Retry"] = "Erneut versuchen",
            ["Continue"] = "Fortfahren",
            ["FoundServerAt"] = "Server gefunden bei {0}",
            ["LanguageLabel"] = "Sprache",
            ["ServerLabel"] = "Server",
            ["NeedPrivacy"] = "Bitte stimmen Sie der Datenschutzerklärung zu.",
        },

        // French
        ["fr"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ConnectToWoUBox"] = "Se connecter au WoU Box",
            ["EnterIpAddress"] = "Saisir l'IP ou l'URL de WoU.Box",
            ["ConnectManually"] = "Connexion manuelle",
            ["InvalidManualAddress"] = "Adresse invalide. Ex : 192.168.1.10 ou http://192.168.1.10/",
            ["AutomaticSearch"] = "Recherche automatique",
            ["ChooseYourExperience"] = "Veuillez patienter pendant le téléchargement du jeu",
            ["SelectOneOfTheButtons"] = "Le jeu démarrera automatiquement lorsqu'il sera prêt",
            ["RetrievingLatestPatchDefinition"] = "Récupération de la définition du correctif le plus récent...",
            ["TheGameIsStartingNow"] = "Le jeu démarre maintenant...",
            ["Play"] = "Jouer",
            ["Start"] = "Démarrer",
            ["Cancel"] = "Annuler",
            ["Login"] = "Connexion",
            ["Back"] = "Retour",
            ["Username"] = "Nom d'utilisateur",
            ["Password"] = "Mot de passe",
            ["IAgreeWithThe"] = "J'accepte la",
            ["PrivacyPolicy"] = "Politique de confidentialité",
            ["RegisterQuestion"] = "Vous n'avez pas encore de compte ?",
            ["Register"] = "S'inscrire",
            ["EnterWoUCodeHeader"] = "Saisir le code WoU",
            ["WoUCode"] = "Code WoU",
            ["PleaseEnterWoUCode"] = "Veuillez saisir un code WoU",
            ["Connect"] = "Se connecter",
            ["LookingForWoUBox"] = "Recherche du WoUBox...",
            ["Retry"] = "Réessayer",
            ["Continue"] = "Continuer",
            ["FoundServerAt"] = "Serveur trouvé à {0}",
            ["LanguageLabel"] = "Langue",
            ["ServerLabel"] = "Serveur",
            ["NeedPrivacy"] = "Veuillez accepter la politique de confidentialité"
        }
    };

    /// <summary>Raised after <see cref="SetLanguage"/> so the UI can refresh. Call <see cref="T"/> when building labels.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Current UI culture code (e.g. en-us, pt-br). Defaults to English.</summary>
    public static string CurrentLanguageCode { get; private set; } = "en-us";

    /// <summary>
    /// Any non-blank code is accepted without checking it against the table. An unknown code such
    /// as "es" is stored and reported through CurrentLanguageCode, and T then serves English for
    /// every key.
    /// </summary>
    public static void SetLanguage(string languageCode)
    {
        // Null, empty or whitespace-only input is ignored silently: the current language stays
        // unchanged and LanguageChanged is not raised.
        if (string.IsNullOrWhiteSpace(languageCode))
            return;
        // The code is stored exactly as passed, including its casing. Lookups still match because
        // the table compares codes case-insensitively.
        CurrentLanguageCode = languageCode;
        // The event is raised on every accepted call, even when the code equals the current one.
        // It fires after the property is updated, so handlers that call T already see the new
        // language. Handlers run synchronously on the caller's thread, and the null-conditional
        // call skips the raise when nobody is subscribed.
        LanguageChanged?.Invoke();
    }

    /// <summary>Translate a resource key using the current language. Falls back to English strings, then the key itself.</summary>
    public static string T(string? key)
    {
        // Blank keys return an empty string before reaching the dictionaries, since TryGetValue
        // would throw on a null key.
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        // The current language's table is tried first. With CurrentLanguageCode "de", T("Play")
        // returns "Spielen"; with "pt-br" it returns "Jogar" even though the table is registered
        // as "pt-BR".
        if (Translations.TryGetValue(CurrentLanguageCode, out var byLang)
            && byLang.TryGetValue(key, out var text))
            return text;

        // The en-us table is tried second, when the current code has no table (for example "es" or
        // "ro-RO") or its table lacks the key. This literal must match the English table's key
        // apart from case, or the fallback never finds anything.
        if (Translations.TryGetValue("en-us", out var enDict) && enDict.TryGetValue(key, out var fallback))
            return fallback;
        // As a last resort the key itself is returned, so T("Foo") gives "Foo" under any language.
        // A label showing a raw identifier means neither the current table nor the English one
        // holds that key.
        return key;
    }
}
