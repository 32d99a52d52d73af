-- The tables the API-path jobs read, in their plainest form and with no data (T-SQL bit -> boolean).
-- Unquoted names fold to lower case and so match case-insensitively, as on SQL Server.

-- 002_SolteDex: the Flash_ procedures a user may run (EXECUTE_PAR = 'user|group|...') and their fields.
CREATE TABLE SYS_LISTE_ET (SYS_LISTE_ET varchar PRIMARY KEY, TITRE_LIBRE_1 varchar, TITRE_LIBRE_2 varchar, EXECUTE_PAR varchar);
CREATE TABLE SYS_LISTE (SYS_LISTE varchar, CODIFICATION integer, CODIFICATION_TEXTE varchar, VALEUR varchar, OBSERVATION varchar,
  LIBRE_1 varchar, LIBRE_2 varchar, LIBRE_3 varchar, LIBRE_4 varchar, BOOL_1 boolean);
CREATE TABLE Actions (ID uuid, TITLE varchar, DESCRIPTION varchar, UTILISATEUR varchar, SOLDE boolean, IMAGE bytea);

-- Users (PolyData.SetUserAndGroup) and their mail settings (SmtpImapConnect).
CREATE TABLE TIERS (DESIGNATION varchar, UTILISATEUR_SEQUOIA boolean, GROUPE_UTILISATEUR varchar,
  SMTP_NAME varchar, SMTP_SIGNATURE varchar, SMTP varchar, SMTP_PORT integer, IMAP varchar, IMAP_PORT integer, SMTP_USER varchar, SMTP_PWD varchar);

-- 001_PridaRen: reports, translations, settings, the bin check of ET_GLOBAL deletes, images of Image_Traitement.
CREATE TABLE POLYREPORT (ID varchar, XML text);
CREATE TABLE TRADUCTION (LANGUE varchar, TEXTE varchar, TRADUCTION varchar);
CREATE TABLE SYS_PARAMETRE (SYS_PARAMETRE varchar, VALEUR varchar);
CREATE TABLE POLYCONFIG3 (UTILISATEUR varchar, PARAMETRE varchar, VALEUR varchar);
CREATE TABLE FLUX_TYPE (FLUX_TYPE varchar, STOP_CORBEILLE boolean);
CREATE TABLE ET_GLOBAL (ID uuid, TYPE varchar, TYPE_CORBEILLE varchar, REF_INTERNE varchar, REF_DEPART varchar);
CREATE TABLE LG_GLOBALE (ID uuid, ID_ET uuid, PREDECESSEUR uuid);
CREATE TABLE Image_Traitement_Table_Image (NOM_FICHIER varchar, IMAGE bytea);
