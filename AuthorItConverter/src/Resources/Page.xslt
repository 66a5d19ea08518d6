<?xml version="1.0" encoding="utf-8"?>
<!-- Shared by the page stylesheets (included as aic://x/Page.xslt): the stylesheet link and the proxy topics. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:ait="http://www.authorit.com/xml/authorit" xmlns:aic="urn:aic"
                xmlns:MadCap="http://www.madcapsoftware.com/Schemas/MadCap.xsd"
                exclude-result-prefixes="ait aic">
  <!-- The stylesheet lies in Content/Resources/Stylesheets; the page's content link starts with /Content/. -->
  <xsl:template name="stylesheet">
    <xsl:param name="id"/>
    <xsl:variable name="link" select="aic:GetContentLink($id)"/>
    <link rel="stylesheet" type="text/css">
      <xsl:attribute name="href">
        <xsl:call-template name="up">
          <xsl:with-param name="levels" select="string-length($link) - string-length(translate($link, '/', '')) - 2"/>
        </xsl:call-template>
        <xsl:text>Resources/Stylesheets/authorit.css</xsl:text>
      </xsl:attribute>
    </link>
  </xsl:template>

  <xsl:template name="up">
    <xsl:param name="levels"/>
    <xsl:if test="$levels &gt; 0">
      <xsl:text>../</xsl:text>
      <xsl:call-template name="up">
        <xsl:with-param name="levels" select="$levels - 1"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- An Index, TableOfContents or TableOfFigures object: a topic with its title and a proxy. -->
  <xsl:template name="proxy-topic">
    <xsl:param name="proxy"/>
    <xsl:variable name="title" select="(ait:PrintTitle | ait:WebTitle | ait:HelpTitle)[normalize-space()][1]"/>
    <html>
      <head>
        <title><xsl:value-of select="$title"/></title>
        <xsl:call-template name="stylesheet">
          <xsl:with-param name="id" select="string(ait:Object/ait:ID)"/>
        </xsl:call-template>
      </head>
      <body>
        <h1><xsl:value-of select="$title"/></h1>
        <xsl:copy-of select="$proxy"/>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
