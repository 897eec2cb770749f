@ECHO OFF
REM 減価償却のＤＢをバックアップから復元する（引数：サーバー ユーザーID パスワード）
sqlcmd -S %1 -U %2 -P %3 -b -Q "RESTORE DATABASE [減価償却] FROM DISK='減価償却.BAK' WITH REPLACE;"
EXIT /B %ERRORLEVEL%
