@ECHO OFF
REM 減価償却のＤＢをバックアップする（引数：サーバー ユーザーID パスワード）
sqlcmd -S %1 -U %2 -P %3 -b -Q "USE [減価償却]; UPDATE dbo.[会社マスター] SET [BACKUP]=GETDATE() WHERE [コード]=0; BACKUP DATABASE [減価償却] TO DISK='減価償却.BAK' WITH INIT;"
EXIT /B %ERRORLEVEL%
