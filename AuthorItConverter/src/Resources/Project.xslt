<?xml version="1.0" encoding="utf-8"?>
<!--
  The project file <export name>.flprj. On the way it hands every object that the form's Process
  dispatches to the form (urn:aic): files and topics first, then the proxy topics and the books,
  the variables last. Progress and log lines go out as xsl:message texts.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit" xmlns:aic="urn:aic"
                exclude-result-prefixes="ait aic">
  <xsl:template match="/ait:AuthorIT">
    <xsl:variable name="objects" select="ait:Objects"/>
    <xsl:message>progress:max:<xsl:value-of select="count($objects/ait:File | $objects/ait:Topic | $objects/ait:TitlePage | $objects/ait:Index | $objects/ait:TableOfContents | $objects/ait:TableOfFigures | $objects/ait:Book | ait:Variables)"/></xsl:message>
    <CatapultProject Version="1">
      <xsl:call-template name="process">
        <xsl:with-param name="what" select="'files'"/>
        <xsl:with-param name="items" select="$objects/ait:File"/>
      </xsl:call-template>
      <xsl:call-template name="process">
        <xsl:with-param name="what" select="'topics'"/>
        <xsl:with-param name="items" select="$objects/ait:Topic | $objects/ait:TitlePage"/>
      </xsl:call-template>
      <xsl:call-template name="process">
        <xsl:with-param name="what" select="'indexes, tables of contents and tables of figures'"/>
        <xsl:with-param name="items" select="$objects/ait:Index | $objects/ait:TableOfContents | $objects/ait:TableOfFigures"/>
      </xsl:call-template>
      <xsl:call-template name="process">
        <xsl:with-param name="what" select="'books'"/>
        <xsl:with-param name="items" select="$objects/ait:Book"/>
      </xsl:call-template>
      <xsl:call-template name="process">
        <xsl:with-param name="what" select="'variables'"/>
        <xsl:with-param name="items" select="ait:Variables"/>
      </xsl:call-template>
    </CatapultProject>
  </xsl:template>

  <xsl:template name="process">
    <xsl:param name="what"/>
    <xsl:param name="items"/>
    <xsl:message>message:Converting <xsl:value-of select="$what"/></xsl:message>
    <xsl:for-each select="$items">
      <xsl:value-of select="aic:Process(.)"/>
      <xsl:message>progress:increment:1</xsl:message>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
