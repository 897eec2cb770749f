@ECHO OFF
REM 減価償却のＤＢをセットアップする（引数：サーバー ユーザーID パスワード）
sqlcmd -S %1 -U %2 -P %3 -b -Q "CREATE DATABASE [減価償却];"
sqlcmd -S %1 -U %2 -P %3 -b -Q "USE [減価償却]; CREATE TABLE dbo.[会社マスター] ([コード] int NOT NULL PRIMARY KEY, [決算日] datetime, [事業月数] tinyint, [BACKUP] datetime NOT NULL); INSERT INTO dbo.[会社マスター] ([コード],[決算日],[事業月数],[BACKUP]) VALUES (0, '2027-03-31T00:00:00', 12, '1900-01-01T00:00:00');"
EXIT /B %ERRORLEVEL%
